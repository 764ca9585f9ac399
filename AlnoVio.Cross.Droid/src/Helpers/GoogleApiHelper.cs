/*
 * Reports whether Google Play Services can be used on this device, logging the result code and, on
 * failure, its error text; an exception is logged and counts as unavailable.
 */
using Android.Gms.Common;
using AlnoVio.Logging;

namespace AlnoVio.Cross.Droid.Helpers
{
    public static class GoogleApiHelper
    {
        public static bool IsGooglePlayServicesAvailable()
        {
            try
            {
                var availability = GoogleApiAvailability.Instance;
                var resultCode = availability.IsGooglePlayServicesAvailable(Android.App.Application.Context);

                Logger.Info($"Google Play Services Found: ({resultCode})");

                // Only ConnectionResult.Success returns true; every other code falls through to
                // false.
                if (resultCode == ConnectionResult.Success) return true;

                var errorString = availability.GetErrorString(resultCode);
                Logger.Error($"There is an issue with Google Play Services: {errorString} ({resultCode})");
            }
            catch (System.Exception ex)
            {
                Logger.Error($"Google Play Services encountered an issue: {ex}");
            }

            return false;
        }
    }
}
