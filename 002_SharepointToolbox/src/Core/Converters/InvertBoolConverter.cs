/*
 * Negates a bound boolean in both binding directions, so a control can bind to the opposite of a
 * flag.
 */
using System.Globalization;
using System.Windows.Data;

namespace SharepointToolbox.Core.Converters
{
    [ValueConversion(typeof(bool), typeof(bool))]
    public class InvertBoolConverter : IValueConverter
    {
        /// <summary>
        /// Anything that is not a bool, null included, is passed through unchanged instead of
        /// throwing, and ConvertBack mirrors this exactly.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is bool b ? !b : value;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => value is bool b ? !b : value;
    }
}
