// Stand-in for the Xam.Plugins.Settings package: CrossSettings.Current is a key/value store persisted in the
// app's data folder (Settings.xml). As on Android, a DateTime is kept as UTC ticks and read back as UTC.
using System;
using System.Globalization;
using AlnoVio.Stubs;
using Plugin.Settings.Abstractions;

namespace Plugin.Settings.Abstractions
{
    public interface ISettings
    {
        int GetValueOrDefault(string key, int defaultValue);
        bool GetValueOrDefault(string key, bool defaultValue);
        string GetValueOrDefault(string key, string defaultValue);
        decimal GetValueOrDefault(string key, decimal defaultValue);
        DateTime GetValueOrDefault(string key, DateTime defaultValue);
        bool AddOrUpdateValue(string key, int value);
        bool AddOrUpdateValue(string key, bool value);
        bool AddOrUpdateValue(string key, string value);
        bool AddOrUpdateValue(string key, DateTime value);
        void Remove(string key);
        bool Contains(string key);
    }
}

namespace Plugin.Settings
{
    public static class CrossSettings
    {
        public static ISettings Current { get; } = new FileSettings();
    }

    internal sealed class FileSettings : ISettings
    {
        private readonly KeyValueFile _store = new KeyValueFile("Settings.xml");

        public int GetValueOrDefault(string key, int defaultValue) =>
            int.TryParse(_store.Get(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : defaultValue;

        public bool GetValueOrDefault(string key, bool defaultValue) =>
            bool.TryParse(_store.Get(key), out var v) ? v : defaultValue;

        public string GetValueOrDefault(string key, string defaultValue) => _store.Get(key) ?? defaultValue;

        public decimal GetValueOrDefault(string key, decimal defaultValue) =>
            decimal.TryParse(_store.Get(key), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : defaultValue;

        public DateTime GetValueOrDefault(string key, DateTime defaultValue) =>
            long.TryParse(_store.Get(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var ticks)
                ? new DateTime(ticks, DateTimeKind.Utc) : defaultValue;

        public bool AddOrUpdateValue(string key, int value) => Set(key, value.ToString(CultureInfo.InvariantCulture));

        public bool AddOrUpdateValue(string key, bool value) => Set(key, value.ToString());

        public bool AddOrUpdateValue(string key, string value) => Set(key, value);

        public bool AddOrUpdateValue(string key, DateTime value) =>
            Set(key, value.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture));

        public void Remove(string key) => _store.Remove(key);

        public bool Contains(string key) => _store.Contains(key);

        private bool Set(string key, string value)
        {
            if (value == null)
            {
                _store.Remove(key);
            }
            else
            {
                _store.Set(key, value);
            }
            return true;
        }
    }
}
