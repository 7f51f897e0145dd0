using System;
using System.Windows.Data;

namespace Talrotro.OfficeTools.Audit.Converters
{

    [ValueConversion(typeof(Double), typeof(Boolean))]
    public class BooleanArithmeticConverter : IValueConverter
    {
        /// <summary>
        /// Parameter is "true" or "false" in any case, or an operator and a number split by one
        /// space. Value 3.5 with "gt 2" gives true, and with "lte 3.5" also true. Non-string
        /// parameters, other part counts and unknown operators give false.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Three constructs to look for:
            // lt <double>
            // gt <double>
            // eq <double>
            if (!(parameter is string))
            {
                return false;
            }
            var param = (string)parameter;
            if (param.ToLower() == "true") { return true; }
            if (param.ToLower() == "false") { return false; }
            var strings = param.Split(' ');
            if (strings.Length != 2)
            {
                return false;
            }
            // Value must be a boxed double; a boxed int throws here. The number is read as XAML
            // writes it, with a '.' whatever the culture, and text that is not a number throws.
            var d = (double)value;
            var t = double.Parse(strings[1], System.Globalization.CultureInfo.InvariantCulture);
            switch (strings[0])
            {
                case "lt":
                case "<":
                    return d < t;
                case "gt":
                case ">":
                    return d > t;
                case "<=":
                case "lte":
                    return d <= t;
                case ">=":
                case "gte":
                    return d >= t;
                case "eq":
                case "==":
                    // Exact comparison with no tolerance, so a computed 0.1 + 0.2 does not match
                    // "eq 0.3".
                    return d == t;
                case "!=":
                case "neq":
                    return d != t;
                default:
                    return false;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
