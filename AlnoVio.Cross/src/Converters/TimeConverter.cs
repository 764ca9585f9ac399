using System;
using System.Globalization;
using AlnoVio.Core.Resources;
using Xamarin.Forms;

namespace AlnoVio.Cross.Converters
{
	/// <summary>
	/// Time converter.
	/// </summary>
	public class TimeConverter : IValueConverter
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
			// Values that are not a DateTime, including null, pass through unchanged.
			if (!(value is DateTime dateTime))
				return value;
			
			// The pattern comes from the app resources, and the culture argument is ignored.
			// ToString still uses the current thread culture for separators and designators.
			return dateTime.ToString(AppResources.DefaultTimeFormat);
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
