using System;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;

namespace AlnoVio.Cross.Converters
{
	/// <summary>
	/// Enum match converter.
	/// </summary>
	public class EnumMatchConverter : IValueConverter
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
			// The parameter is a pipe-separated list of enum member names, such as "A|B".
			string[] enumNames = (parameter as string)?.Split('|');
			// A value that is not an enum, or a missing or non-string parameter, passes through
			// unchanged, so the target gets the raw value instead of a bool.
			if (!(value is Enum) || enumNames == null || !enumNames.Any())
			{
				return value;
			}

			var enumName = Enum.GetName(value.GetType(), value);
			// Matching is on the exact, case-sensitive member name. A value with no named member
			// gets a null name and gives false.
			return enumNames.Any(name => name == enumName);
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
