/*
 * Negates booleans for bindings; ConvertBack reuses Convert because negation is its own inverse.
 */
using System;
using Xamarin.Forms;

namespace AlnoVio.Cross.Converters
{
    public class BoolInverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null and non-bool values skip the cast and pass through unchanged.
            if (!(value is bool))
            {
                return value;
            }
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return Convert(value, targetType, parameter, culture);
        }
    }
}
