/*
 * Feeds a ProgressBar from a percentage binding and clamps values outside 0 to 100.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace AlnoVio.Cross.Converters
{
    /// <summary>
    /// Turns a percentage (0 to 100) into the 0 to 1 fraction a ProgressBar shows; null gives 0.
    /// </summary>
    public class ProgressPercentageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return 0d;
            }
            // Invariant culture makes a string such as "45.5" parse the same in every locale; 150
            // becomes 1.5 and clamps to 1, -20 clamps to 0.
            var percent = System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
            return Math.Max(0d, Math.Min(1d, percent / 100d));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
