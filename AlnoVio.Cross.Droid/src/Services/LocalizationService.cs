using System;
using System.Globalization;
using Xamarin.Forms;
using AlnoVio.Core.Data;
using AlnoVio.Core;
using AlnoVio.Core.Helpers;
using AlnoVio.Core.Resources;
using AlnoVio.Core.Services;

namespace AlnoVio.Cross.Droid.Services
{
    public class LocalizationService : LocalizationServiceBase
    {
        
        public LocalizationService(IRensaZaDatabase db, ISettingsService settingsService) : base(db, settingsService)
        {
        }

        /// <summary>
        /// Turns the Java default locale into a .NET culture, falling back first to the bare
        /// language code and then to "en" when .NET rejects the name.
        /// </summary>
        public override CultureInfo GetSystemCultureInfo(bool baseOnly = true)
        {
            var netLanguage = "en";

            var androidLocale = Java.Util.Locale.Default;
            // With baseOnly true only the language part survives, e.g. "en_GB" becomes "en"; with
            // false it becomes "en-GB".
            netLanguage = AndroidToDotnetLanguage(androidLocale.ToString(), baseOnly);

            CultureInfo cultureInfo = null;

            try
            {
                cultureInfo = new CultureInfo(netLanguage); // locale comes out as lowercase couuntry-code
            }
            catch (CultureNotFoundException cultureEx1)
            {
                var platCulture = new PlatformCulture(netLanguage);
                // Second attempt uses only the language code from PlatformCulture, so a rejected
                // regional name can still resolve to its neutral culture.
                try // to make a neutral culture
                {
                    var dotnetFallbackLanguage = ToDotnetFallbackLanguage(platCulture);
                    cultureInfo = new CultureInfo(dotnetFallbackLanguage);
                }
                catch (CultureNotFoundException cultureEx2)
                {
                    // Last resort, so this method never returns null.
                    cultureInfo = new CultureInfo("en");
                }
            }

            return cultureInfo;
        }

        /// <summary>
        /// Sets the main app culture info for the platform and base app
        /// </summary>
        /// <param name="ci"></param>
        public override void SetLocale(CultureInfo ci)
        {
            if (ci == null)
            {
                throw new ArgumentNullException("ci");
            }

            // AppResources and both thread cultures are set together so resource lookups and
            // number or date formatting agree.
            AppResources.Culture = ci;
            System.Threading.Thread.CurrentThread.CurrentCulture = ci;
            System.Threading.Thread.CurrentThread.CurrentUICulture = ci;
        }

        /// <summary>
        /// Converts the languages used by the Android operating system to Dotnet equivalents
        /// </summary>
        /// <param name="androidLanguage"></param>
        /// <param name="baseOnly"></param>
        /// <returns></returns>
        private string AndroidToDotnetLanguage(string androidLanguage, bool baseOnly)
        {
            // Android joins parts with underscores while .NET expects hyphens; input longer than
            // five characters is cut to five, e.g. "en-GB-x" becomes "en-GB".
            string dotnetLanguge = androidLanguage.Replace("_", "-");

			if (dotnetLanguge.Length > 5)
			{
				dotnetLanguge = dotnetLanguge.Substring(0, 5);
			}
			if (baseOnly)
			{
				// Split always yields at least one element, so an empty locale string gives an
				// empty name, not an exception.
				dotnetLanguge = dotnetLanguge.Split('-')[0];
			}

            return dotnetLanguge;
        }

		/// <summary>
		/// If a specific locale is not found this will fallback to a regional version if possible
		/// </summary>
		/// <param name="platCulture"></param>
		/// <returns></returns>
		string ToDotnetFallbackLanguage(PlatformCulture platCulture)
        {
            var dotnetLanguage = platCulture.LanguageCode; // use the first part of the identifier (two chars, usually);

            return dotnetLanguage;
        }
    }
}
