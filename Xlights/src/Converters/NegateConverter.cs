/*
 * WPF binding converter. Convert turns any value that System.Convert can read as Int32 into its
 * negation, so 12 becomes -12. ConvertBack instead returns the logical inverse of a Boolean.
 */
using System;
using System.Windows.Data;

namespace Xlights.Converters
{
    internal class NegateConverter : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return -System.Convert.ToInt32(value);
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return !System.Convert.ToBoolean(value);
        }
    }
}
