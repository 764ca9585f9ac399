/*
 * Supplies current local and UTC time through NodaTime. The clock, time zone provider and
 * zone-name resolver can be replaced and are held in static fields, so every caller in the process
 * shares one override.
 */
using System;
using NodaTime;
using AlnoVio.Logging;

namespace AlnoVio.Core.Helpers
{
    public static class TimeHelper
    {
        /// <summary>
        /// Null overrides fall back to the system clock and the tzdb provider, so passing null
        /// restores the defaults.
        /// </summary>
        private static IClock _clock => _overrideClock ?? SystemClock.Instance;
        private static IDateTimeZoneProvider _timeZoneProvider => _overrideTimeZoneProvider ?? DateTimeZoneProviders.Tzdb;

        private static IClock _overrideClock;
        private static IDateTimeZoneProvider _overrideTimeZoneProvider;
        private static Func<string> _systemTimeZoneResolver;

        public static string SystemTimeZone => _systemTimeZoneResolver == null ? TimeZoneInfo.Local.DisplayName : _systemTimeZoneResolver();
        public static DateTime Now => GetTimeInCurrentZone();
        public static DateTime UtcNow => GetTimeInUtc();

        public static void SetNodaTimeClockAndTimeZoneProvider(NodaTime.IClock clock, IDateTimeZoneProvider dateTimeZoneProvider)
        {
            _overrideClock = clock;
            _overrideTimeZoneProvider = dateTimeZoneProvider;
        }

        public static void SetSystemTimeZoneResolver(Func<string> resolver)
        {
            _systemTimeZoneResolver = resolver;
        }

        /// <summary>
        /// BaseUtcOffset ignores daylight saving; an unknown ID or any lookup failure is logged and
        /// gives zero.
        /// </summary>
        public static TimeSpan GetBaseUtcOffsetForTimeZone(string timeZone)
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(timeZone).BaseUtcOffset;
            }
            catch (Exception e)
            {
                Logger.Error($"Error getting BaseUtcOffset for timeZone '{timeZone}' - {e.Message}");
                return TimeSpan.Zero;
            }

        }

        private static DateTime GetTimeInCurrentZone()
        {
            Instant n = _clock.GetCurrentInstant();
            // The zone name is used as an ID in the provider, whose indexer throws for an ID it
            // does not know.
            DateTimeZone tz = _timeZoneProvider[SystemTimeZone];
            // The result has Unspecified kind and holds the wall-clock time in that zone.
            return n.InZone(tz).ToDateTimeUnspecified();
        }

        private static DateTime GetTimeInUtc()
        {
            return _clock.GetCurrentInstant().InUtc().ToDateTimeUtc();
        }

    }
}
