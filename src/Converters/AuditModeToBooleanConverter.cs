using System;
using System.Windows.Data;
using Talrotro.OfficeTools.Audit.Model;

namespace Talrotro.OfficeTools.Audit.Converters
{
    [ValueConversion(typeof(AuditMode), typeof(bool))]
    public class AuditModeToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // True when the parameter text equals the mode's name exactly, e.g. "Precedents"; a
            // null parameter or a value that is not an AuditMode throws.
            var auditMode = (AuditMode)value;
            return auditMode.ToString() == parameter.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Returns the mode named by the parameter; names not listed give Unknown. An unchecked
            // button leaves the mode as it is. A value that is not a bool throws on this cast.
            var isChecked = (bool)value;
            if (!isChecked)
                return Binding.DoNothing;
            switch (parameter.ToString())
            {
                case "DependentsTree":
                    return AuditMode.DependentsTree;
                case "Precedents":
                    return AuditMode.Precedents;
                case "CellGraph":
                    return AuditMode.CellGraph;
                default:
                    return AuditMode.Unknown;
            }
        }
    }
}
