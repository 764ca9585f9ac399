using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AlnoVio.Core.Data;
using AlnoVio.Core.Models;

namespace AlnoVio.Core.Services
{
    /// <summary>
    /// Locale handling shared by the platforms. The platform reads the system culture and applies
    /// the UI culture; the data locale is the server translation that best matches the system
    /// locale, kept in settings.
    /// </summary>
    public abstract class LocalizationServiceBase : ILocalizationService
    {
        const string DefaultDataLocale = "en";

        /// <summary>
        /// Regions that show temperatures in Fahrenheit.
        /// </summary>
        static readonly HashSet<string> FahrenheitRegions = new HashSet<string> { "US", "BS", "BZ", "KY", "PW", "LR", "FM", "MH" };

        protected IRensaZaDatabase Database { get; }
        protected ISettingsService SettingsService { get; }

        protected LocalizationServiceBase(IRensaZaDatabase db, ISettingsService settingsService)
        {
            Database = db;
            SettingsService = settingsService;
        }

        public abstract CultureInfo GetSystemCultureInfo(bool baseOnly = true);

        public abstract void SetLocale(CultureInfo ci);

        public virtual void SetLocaleForTemperature(CultureInfo ci)
        {
            Temperature.PreferredUnit = GetTemperatureType(ci);
        }

        public string DataLocale
        {
            get { return SettingsService.GetString(SettingsKeys.DataLocale, null) ?? DefaultDataLocale; }
            set { SettingsService.AddOrUpdate(SettingsKeys.DataLocale, value); }
        }

        public string FullSystemLocale
        {
            get { return SettingsService.GetString(SettingsKeys.FullSystemLocale, null) ?? GetSystemCultureInfo(false)?.Name; }
            set { SettingsService.AddOrUpdate(SettingsKeys.FullSystemLocale, value); }
        }

        /// <summary>
        /// Picks, among the locales the downloaded names are translated into, the system locale
        /// itself (for example "es-MX"), else its language ("es"), else another region of that
        /// language ("es-ES"), else "en".
        /// </summary>
        public void RecomputeDataLocale()
        {
            var system = GetSystemCultureInfo(false);
            FullSystemLocale = system?.Name;

            var available = Database.LocalChecklistNames.Get(x => x.Locale != null, x => x.Locale)
                .Concat(Database.LocalChecklistItemNames.Get(x => x.Locale != null, x => x.Locale))
                .Concat(Database.LocalTimedLogNames.Get(x => x.Locale != null, x => x.Locale))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            var name = system?.Name ?? DefaultDataLocale;
            var language = name.Split('-')[0];

            DataLocale = available.FirstOrDefault(l => string.Equals(l, name, StringComparison.OrdinalIgnoreCase))
                ?? available.FirstOrDefault(l => string.Equals(l, language, StringComparison.OrdinalIgnoreCase))
                ?? available.FirstOrDefault(l => l.StartsWith(language + "-", StringComparison.OrdinalIgnoreCase))
                ?? DefaultDataLocale;
        }

        /// <summary>
        /// Fahrenheit for the regions that use it; a neutral culture counts as its default region,
        /// so "en" is en-US.
        /// </summary>
        public TemperatureUnit GetTemperatureType(CultureInfo info)
        {
            try
            {
                var specific = info.IsNeutralCulture ? CultureInfo.CreateSpecificCulture(info.Name) : info;
                var region = new RegionInfo(specific.Name);
                return FahrenheitRegions.Contains(region.TwoLetterISORegionName) ? TemperatureUnit.Fahrenheit : TemperatureUnit.Celsius;
            }
            catch (ArgumentException)
            {
                return TemperatureUnit.Celsius;
            }
        }
    }
}
