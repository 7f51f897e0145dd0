/*
 * Turns a dependents count and a flag into a Visibility for a multi-binding. The element is shown
 * only when the count is above the limit passed as the converter parameter and the flag is false.
 * Every other case returns Collapsed, including when an error is caught and logged.
 */
using Talrotro.OfficeTools.Infrastructure.Common.Extensions;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Data;

namespace Talrotro.OfficeTools.Audit.Views
{
    public class DependentsCountToVisibilityConverterSC : IMultiValueConverter 
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                // An unresolved binding gives UnsetValue, which would make the casts below fail,
                // so the element stays hidden.
                if (values[0] == DependencyProperty.UnsetValue)
                {
                    return Visibility.Collapsed;
                }
                if (values[1] == DependencyProperty.UnsetValue)
                {
                    return Visibility.Collapsed;
                }
                var count = (int)values[0];
                var dirtyFlag = (bool)values[1];
                var limit = int.Parse(parameter as string);
                // With parameter "5", a count of 5 gives Collapsed, and a count of 6 with the flag
                // false gives Visible.
                if(count <= limit)
                {
                    return Visibility.Collapsed;
                }
                else
                {
                    return (dirtyFlag) ? Visibility.Collapsed : Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                ex.Log(MethodBase.GetCurrentMethod());
            }
            return Visibility.Collapsed;
        }

        /// <summary>
        /// The conversion runs one way only.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
