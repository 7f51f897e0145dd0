/*
 * Maps an integer indent level to one of eight fixed light background brushes, and repeats the
 * cycle every eight levels so deeper nesting keeps alternating colours. The brushes are static, so
 * every binding shares the same instances. The mapping runs one way only: a binding that writes a
 * value back reaches the NotSupportedException.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace Talrotro.OfficeTools.Audit.Converters
{
    public class IndentLevelToBrushConverter : IValueConverter
    {
        private static readonly SolidColorBrush Level0Brush = new SolidColorBrush(Color.FromRgb(240, 240, 224));
        private static readonly SolidColorBrush Level1Brush = new SolidColorBrush(Color.FromRgb(240, 224, 224));
        private static readonly SolidColorBrush Level2Brush = new SolidColorBrush(Color.FromRgb(240, 240, 192));
        private static readonly SolidColorBrush Level3Brush = new SolidColorBrush(Color.FromRgb(224, 240, 224));
        private static readonly SolidColorBrush Level4Brush = new SolidColorBrush(Color.FromRgb(224, 224, 192));
        private static readonly SolidColorBrush Level5Brush = new SolidColorBrush(Color.FromRgb(224, 240, 192));
        private static readonly SolidColorBrush Level6Brush = new SolidColorBrush(Color.FromRgb(208, 224, 224));
        private static readonly SolidColorBrush Level7Brush = new SolidColorBrush(Color.FromRgb(208, 240, 192));

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The value must be a boxed int, or the unbox throws. Level 9 gives 9 % 8 = 1, which
            // selects Level1Brush. A negative level keeps its sign under %, so -3 % 8 = -3 matches
            // no case and falls through to white.
            switch ((int)value % 8)
            {
                case 0:
                    return Level0Brush;
                case 1:
                    return Level1Brush;
                case 2:
                    return Level2Brush;
                case 3:
                    return Level3Brush;
                case 4:
                    return Level4Brush;
                case 5:
                    return Level5Brush;
                case 6:
                    return Level6Brush;
                case 7:
                    return Level7Brush;
            }
            return Brushes.White;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
