using System;
using Android.OS;
using AlnoVio.Core.Services;

namespace AlnoVio.Cross.Droid.Services
{
    /// <summary>
    /// SystemTimeService on Android's clocks: time since boot from SystemClock.ElapsedRealtime, which
    /// a change of the wall clock does not move, and the wall clock as milliseconds since the epoch.
    /// Both are in milliseconds, as the base class's thresholds expect.
    /// </summary>
    public class AndroidSystemTimeService : SystemTimeService
    {
        protected override long TimeSinceBoot => SystemClock.ElapsedRealtime();

        protected override long TimeSinceEpoch => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }
}
