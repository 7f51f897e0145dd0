/*
 * Searches an element's visual tree, depth first, for the first descendant of a given type. The
 * element itself is not tested. Each child's whole subtree is searched before the next sibling. If
 * no match is found, the result is null.
 */
using System.Windows;
using System.Windows.Media;
namespace Talrotro.OfficeTools.Audit.Views
{
    public static class UIHelpers
    {
        public static childItem FindVisualChild<childItem>(this DependencyObject obj) where childItem : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                if (child is childItem)
                    return (childItem)child;
                else
                {
                    childItem itemChild = FindVisualChild<childItem>(child);
                    if (itemChild != null)
                        return itemChild;
                }
            }
            return null;
        }
    }
}
