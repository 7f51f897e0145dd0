/*
 * Picks the DataTemplate for a formula token. It returns null, and so lets WPF use its default,
 * when the container is not a FrameworkElement or the item is not a FormulaToken.
 */
using Talrotro.OfficeTools.Audit.Model;
using System.Windows;
using System.Windows.Controls;

namespace Talrotro.OfficeTools.Audit.Selectors
{
    public class CellContentTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var element = container as FrameworkElement;
            if (element == null)
            {
                return null;
            }

            var token = item as FormulaToken;
            if (token == null)
            {
                return null;
            }

            if (token.PointsToCell)
            {
                // FindResource searches up from the element and throws if no resource with that
                // key is found.
                return element.FindResource("activeTokenTemplate") as DataTemplate;
            }
            else
            {
                return element.FindResource("passiveTokenTemplate") as DataTemplate;
            }
        }
    }
}
