/*
 * Negates a bound bool; Convert casts directly, so it expects a bool value, while ConvertBack
 * hands the value back unchanged.
 */
using System;
using Xamarin.Forms;

namespace AlnoVio.Cross.Helpers
{
    class InverseBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }
    }
}
