// Stand-in for Xamarin.Essentials Preferences (the real package only throws off-device): values persisted in
// the app's data folder, one file per shared name, as Android keeps one SharedPreferences file per name.
using System.Globalization;
using AlnoVio.Stubs;

namespace Xamarin.Essentials
{
    public static class Preferences
    {
        public static long Get(string key, long defaultValue, string sharedName) =>
            long.TryParse(Store(sharedName).Get(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : defaultValue;

        public static void Set(string key, long value, string sharedName) =>
            Store(sharedName).Set(key, value.ToString(CultureInfo.InvariantCulture));

        private static KeyValueFile Store(string sharedName) =>
            new KeyValueFile("Preferences." + (string.IsNullOrEmpty(sharedName) ? "default" : sharedName) + ".xml");
    }
}
