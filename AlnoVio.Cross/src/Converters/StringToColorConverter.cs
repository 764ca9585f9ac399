using System;
using System.Globalization;
using AlnoVio.Core.Helpers;
using Xamarin.Forms;

namespace AlnoVio.Cross.Converters
{
	/// <summary>
	/// String to color converter.
	/// </summary>
	public class StringToColorConverter : IValueConverter
	{
		/// <summary>
		/// Convert the specified value, targetType, parameter and culture.
		/// </summary>
		/// <returns>The convert.</returns>
		/// <param name="value">Value.</param>
		/// <param name="targetType">Target type.</param>
		/// <param name="parameter">Parameter.</param>
		/// <param name="culture">Culture.</param>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// A parameter of exactly "!" returns a contrasting foreground colour for the hex value
			// instead of the value itself.
			bool inverse_contrast = parameter is string && (string)parameter == "!";
			string color = value as string;
			// Null, empty and whitespace-only input all become fully transparent "#00000000", so
			// null never reaches the target.
			if (color == null) color = "#00000000";
			if (string.IsNullOrWhiteSpace(color)) color = "#00000000";
			if (inverse_contrast) {
				return ColorsHelper.GetForegroundColorForHex(color);
			}

			// The hex string is returned unchanged, not parsed into a Color.
			return color;
		}
		/// <summary>
		/// Convert the specified value, targetType, parameter and culture.
		/// </summary>
		/// <returns>The convert.</returns>
		/// <param name="value">Value.</param>
		/// <param name="targetType">Target type.</param>
		/// <param name="parameter">Parameter.</param>
		/// <param name="culture">Culture.</param>
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
