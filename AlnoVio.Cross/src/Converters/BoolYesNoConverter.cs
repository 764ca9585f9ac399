/*
 * Turns a nullable bool into the localized Yes or No label, or an empty string for null; a "!"
 * converter parameter first passes the value through Invert.
 */
using AlnoVio.Core.Resources;
using System;
using System.Globalization;

namespace AlnoVio.Cross.Converters
{
    public class BoolYesNoConverter : TypedConverter<bool?, string>
    {
        protected override string Convert(bool? value, object parameter, CultureInfo culture)
        {
            var strParam = parameter as string;
            if (strParam != null && strParam == "!")
            {
                // The null-conditional call keeps a null value null, so it still ends up as an
                // empty string.
                value = value?.Invert();
            }
            if (!value.HasValue)
            {
                return string.Empty;
            }
            return value.Value ? AppResources.DataEntryYes : AppResources.DataEntryNo;
        }

        protected override bool? ConvertBack(string value, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
