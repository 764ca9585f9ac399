using System;
using System.Globalization;
using Xamarin.Forms;

namespace AlnoVio.Cross.Converters
{
    /// <summary>
    /// Value converter with typed source and target; a value of another type is passed as the
    /// type's default.
    /// </summary>
    public abstract class TypedConverter<TSource, TTarget> : IValueConverter
    {
        protected abstract TTarget Convert(TSource value, object parameter, CultureInfo culture);

        protected abstract TSource ConvertBack(TTarget value, object parameter, CultureInfo culture);

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Convert(value is TSource source ? source : default(TSource), parameter, culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ConvertBack(value is TTarget target ? target : default(TTarget), parameter, culture);
        }
    }
}
