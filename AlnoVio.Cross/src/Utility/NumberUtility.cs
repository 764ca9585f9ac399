using System.Globalization;

namespace AlnoVio.Core.Utility
{
    public static class NumberUtility
    {
        /// <summary>
        /// True for text a person can still be typing towards a decimal number: empty, "-", "1.",
        /// ".5", "-12.25"; false for anything with other characters, a second sign or a second
        /// separator.
        /// </summary>
        public static bool IsValidOrPartialDecimal(string text)
        {
            if (string.IsNullOrEmpty(text) || text == "-")
            {
                return true;
            }

            var separator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            var body = text.StartsWith("-") ? text.Substring(1) : text;
            if (body == separator)
            {
                return true;
            }

            return decimal.TryParse(body.EndsWith(separator) ? body + "0" : body,
                                    NumberStyles.AllowDecimalPoint, CultureInfo.CurrentCulture, out _);
        }
    }
}
