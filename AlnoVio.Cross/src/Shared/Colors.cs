/*
 * Holds the app's shared Xamarin.Forms colors as static read-only fields, grouped into brand, list
 * cell, button, status and form entry colors, so views can reference one named value instead of
 * repeating hex strings.
 */
using System.Collections.Generic;

namespace AlnoVio.Cross.Shared
{
    public static class Colors
    {
        // Brand

        public static readonly Xamarin.Forms.Color DefaultRed = Xamarin.Forms.Color.FromHex("#680e00");
        public static readonly Xamarin.Forms.Color DefaultGreen = Xamarin.Forms.Color.FromHex("#006838");
        public static readonly Xamarin.Forms.Color DefaultCyan = Xamarin.Forms.Color.FromHex("#684200");
        public static readonly Xamarin.Forms.Color DefaultBlue = Xamarin.Forms.Color.FromHex("#1c0068");

        /// <summary>
        /// Same hex as DefaultGreen but written as a separate literal, so changing DefaultGreen
        /// does not change Primary, and the reverse.
        /// </summary>
        public static readonly Xamarin.Forms.Color Primary = Xamarin.Forms.Color.FromHex("#006838");
        public static readonly Xamarin.Forms.Color PrimaryDark = Xamarin.Forms.Color.FromHex("#004F2B");

        /// <summary>
        /// Uses a built-in named color instead of a hex literal, unlike most fields here.
        /// </summary>
        public static readonly Xamarin.Forms.Color PageBackground = Xamarin.Forms.Color.DarkGray;

        /// <summary>
        /// Three-digit hex is shorthand in which each digit is doubled, so #BBB gives the same
        /// color as the #BBBBBB used by CellDisabled.
        /// </summary>
        public static readonly Xamarin.Forms.Color DisabledBackground = Xamarin.Forms.Color.FromHex("#BBB");

        // List Views

        public static readonly Xamarin.Forms.Color CellBackground = Xamarin.Forms.Color.FromHex("#FFFFFF");
        public static readonly Xamarin.Forms.Color CellDisabled = Xamarin.Forms.Color.FromHex("#BBBBBB");
        public static readonly Xamarin.Forms.Color CellBorder = Xamarin.Forms.Color.FromHex("#333");
        public static readonly Xamarin.Forms.Color CellSelectedBackground = Xamarin.Forms.Color.FromHex("#DDD");

        // Buttons

        public static readonly Xamarin.Forms.Color Button = DefaultGreen;
        public static readonly Xamarin.Forms.Color ButtonText = Xamarin.Forms.Color.White;
        public static readonly Xamarin.Forms.Color ButtonNeutral = Xamarin.Forms.Color.FromHex("#DDD");
        public static readonly Xamarin.Forms.Color ButtonNeutralText = Xamarin.Forms.Color.FromHex("#333");
        /// <summary>
        /// Static field initializers run in textual order, so DefaultRed must stay declared above
        /// this line, as DefaultGreen must above Button; moved below, these fields would copy the
        /// default Color value instead.
        /// </summary>
        public static readonly Xamarin.Forms.Color ButtonNo = DefaultRed;
        public static readonly Xamarin.Forms.Color ButtonNoText = Xamarin.Forms.Color.White;

        // Statuses

        public static readonly Xamarin.Forms.Color StatusNeutralAlpha50 = Xamarin.Forms.Color.FromHex("#85858588");
        public static readonly Xamarin.Forms.Color StatusNeutralColor = Xamarin.Forms.Color.FromHex("#858585");
        public static readonly Xamarin.Forms.Color StatusSuccessColor = Xamarin.Forms.Color.FromHex("#8bc540");
        public static readonly Xamarin.Forms.Color StatusFailureColor = Xamarin.Forms.Color.FromHex("#C00000");
        public static readonly Xamarin.Forms.Color StatusPartialColor = Xamarin.Forms.Color.FromHex("#EAEA0D");

        public static readonly Xamarin.Forms.Color TempHotColor = Xamarin.Forms.Color.FromHex("#EC6D15");
        public static readonly Xamarin.Forms.Color TempColdColor = Xamarin.Forms.Color.FromHex("#008CC0");

        // Form Entries

        public static readonly Xamarin.Forms.Color TextPlaceholderColor = Xamarin.Forms.Color.FromHex("#888");
        /// <summary>
        /// Light green tints for form fields and their buttons, far lighter than the Primary green.
        /// </summary>
        public static readonly Xamarin.Forms.Color FormFieldBackground = Xamarin.Forms.Color.FromHex("#F7FFF7");
        public static readonly Xamarin.Forms.Color FormButtonBackground = Xamarin.Forms.Color.FromHex("#b1e6b1");
    }
}
