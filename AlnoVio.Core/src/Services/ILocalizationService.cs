using System.Globalization;
using AlnoVio.Core.Models;

namespace AlnoVio.Core.Services
{
    /// <summary>
    /// Controls the locales for the UI, the data and temperature display.
    /// </summary>
    public interface ILocalizationService
    {
        /// <summary>
        /// With baseOnly true (the default) the culture has no region part.
        /// </summary>
        CultureInfo GetSystemCultureInfo(bool baseOnly = true);
        void SetLocale(CultureInfo ci);
        /// <summary>
        /// Sets the locale for temperature separately from SetLocale, so the temperature unit can
        /// follow a different culture.
        /// </summary>
        void SetLocaleForTemperature(CultureInfo ci);
        string DataLocale { get; set; }
        string FullSystemLocale { get; set; }

        /// <summary>
        ///     Set Dataloacle based on the BCP47 locale we have.
        /// </summary>
        void RecomputeDataLocale();

        /// <summary>
        /// Gets the system temperature unit type based on culture information.
        /// </summary>
        TemperatureUnit GetTemperatureType(CultureInfo info);
    }
}
