using System;
using System.Collections.Generic;
using System.Globalization;
using Xamarin.Forms;

namespace AlnoVio.Cross.Converters
{
    /// <summary>
    /// Maps an enum value to a colour by its member name; names not in the map give Color.Default.
    /// </summary>
    public abstract class EnumToColorConverter : IValueConverter
    {
        protected abstract Dictionary<string, Color> Map { get; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var key = value?.ToString();
            if (key != null && Map.TryGetValue(key, out var color))
            {
                return color;
            }
            return Color.Default;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
