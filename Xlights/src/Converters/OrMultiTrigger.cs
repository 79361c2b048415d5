/*
 * Multi-binding converter acting as a logical OR: it returns true as soon as any bound value
 * converts to true, skips null and unset values, returns false for a null or empty array or when
 * nothing is true, and does not support converting back.
 */
using System;
using System.Windows.Data;

namespace Xlights.Converters
{
    class OrMultiTrigger : IMultiValueConverter
    {
        public object Convert( object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture )
        {
            if ( values == null )
                return false;

            foreach ( object o in values )
            {
                if ( o == null || o == System.Windows.DependencyProperty.UnsetValue )
                    continue;
                if ( System.Convert.ToBoolean( o ) )
                    return true;
            }
            return false;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
