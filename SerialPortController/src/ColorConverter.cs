/*
 * Converts between a WPF Color and its localized display name in both directions, so a binding can
 * show a color as text and write text back as a color. Seven named colors have their own names;
 * null, unset, or any other color or text falls back to white or the white name. Both methods must
 * keep the same pairs so that a round trip returns the starting value.
 */
using System;
using System.Windows.Data;

namespace SerialPortController
{
    class ColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // WPF passes DependencyProperty.UnsetValue when a binding has no value yet, so that
            // case goes to the white fallback and is never cast.
            if (value != null && value != System.Windows.DependencyProperty.UnsetValue)
            {
                // Unboxing requires a boxed Color; a value of any other type makes this cast
                // throw.
                var color = (System.Windows.Media.Color)value;

                // Colors match by value, so a semi-transparent blue, for instance, matches none of
                // them and yields the white name.
                if (color == System.Windows.Media.Colors.Blue)
                    return Properties.Resources.SerialPort_Color_Blue;
                else if (color == System.Windows.Media.Colors.Green)
                    return Properties.Resources.SerialPort_Color_Green;
                else if (color == System.Windows.Media.Colors.Magenta)
                    return Properties.Resources.SerialPort_Color_Magenta;
                else if (color == System.Windows.Media.Colors.Orange)
                    return Properties.Resources.SerialPort_Color_Orange;
                else if (color == System.Windows.Media.Colors.Purple)
                    return Properties.Resources.SerialPort_Color_Purple;
                else if (color == System.Windows.Media.Colors.Red)
                    return Properties.Resources.SerialPort_Color_Red;
                else if (color == System.Windows.Media.Colors.Yellow)
                    return Properties.Resources.SerialPort_Color_Yellow;
            }
            return Properties.Resources.SerialPort_Color_White;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value != null && value != System.Windows.DependencyProperty.UnsetValue)
            {
                // The comparison is an exact, case-sensitive match against the resource text; any
                // other string, including one differing only in case, becomes White.
                var color = value.ToString();

                if (color == Properties.Resources.SerialPort_Color_Blue)
                    return System.Windows.Media.Colors.Blue;
                else if (color == Properties.Resources.SerialPort_Color_Green)
                    return System.Windows.Media.Colors.Green;
                else if (color == Properties.Resources.SerialPort_Color_Magenta)
                    return System.Windows.Media.Colors.Magenta;
                else if (color == Properties.Resources.SerialPort_Color_Orange)
                    return System.Windows.Media.Colors.Orange;
                else if (color == Properties.Resources.SerialPort_Color_Purple)
                    return System.Windows.Media.Colors.Purple;
                else if (color == Properties.Resources.SerialPort_Color_Red)
                    return System.Windows.Media.Colors.Red;
                else if (color == Properties.Resources.SerialPort_Color_Yellow)
                    return System.Windows.Media.Colors.Yellow;
            }
            return System.Windows.Media.Colors.White;
        }
    }
}
