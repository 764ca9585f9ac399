using System;
using System.Globalization;

namespace AlnoVio.Cross.Converters
{
    /// <summary>
    /// Empty string to visibility converter.
    /// </summary>
    internal class EmptyStringToVisibilityConverter : TypedConverter<string, bool>
    {
        /// <summary>
        /// Convert the specified value, parameter and culture.
        /// </summary>
        /// <returns>The convert.</returns>
        /// <param name="value">Value.</param>
        /// <param name="parameter">Parameter.</param>
        /// <param name="culture">Culture.</param>
        protected override bool Convert(string value, object parameter, CultureInfo culture)
        {
            // Null and empty both give false, which hides the bound element. A whitespace-only
            // string is not empty, so it gives true.
            return !string.IsNullOrEmpty(value);
        }
        /// <summary>
        /// Convert the specified value, parameter and culture.
        /// </summary>
        /// <returns>The convert.</returns>
        /// <param name="value">Value.</param>
        /// <param name="parameter">Parameter.</param>
        /// <param name="culture">Culture.</param>
        protected override string ConvertBack(bool value, object parameter, CultureInfo culture)
        {
            // Only the string-to-bool direction is supported.
            throw new NotImplementedException();
        }
    }
}
