using System;
using System.Globalization;
using Xamarin.Forms;

namespace AlnoVio.Cross.Converters
{
    /// <summary>
    /// Derives from BindableObject so the colours can be set by binding or style; both default to
    /// Transparent.
    /// </summary>
    public class BoolToColorConverter : BindableObject, IValueConverter
    {

        public Color TrueColor
        {
            get { return (Color)GetValue(TrueBrushProperty); }
            set { SetValue(TrueBrushProperty, value); }
        }

        public Color FalseColor
        {
            get { return (Color)GetValue(FalseBrushProperty); }
            set { SetValue(FalseBrushProperty, value); }
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Non-bool values, including null, are returned as they are rather than mapped to a
            // colour.
            if (!(value is bool))
            {
                return value;
            }
            return (bool)value ? TrueColor : FalseColor;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only; a two-way binding that writes back will throw.
            throw new NotImplementedException();
        }

        // Using a BindableProperty as the backing store for TrueBrush.  This enables animation, styling, binding, etc...
        public static readonly BindableProperty TrueBrushProperty =
            BindableProperty.Create("TrueColor", typeof(Color), typeof(BoolToColorConverter), Color.Transparent);

        // Using a BindableProperty as the backing store for FalseBrush.  This enables animation, styling, binding, etc...
        public static readonly BindableProperty FalseBrushProperty =
            BindableProperty.Create("FalseColor", typeof(Color), typeof(BoolToColorConverter), Color.Transparent);
    }
}
