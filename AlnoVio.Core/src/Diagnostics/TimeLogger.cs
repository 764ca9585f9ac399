/*
 * Reads network time from the time service, timing the call with a stopwatch, and logs it. When
 * the local clock differs by more than one minute after allowing for that call's duration, it logs
 * a warning and passes a localized drift message to the optional handler.
 */
using System;
using System.Diagnostics;
using AlnoVio.Core.Services;
using AlnoVio.Core.Resources;
using AlnoVio.Logging;

namespace AlnoVio.Core.Diagnostics
{
    public class TimeLogger
    {
        readonly ITimeService _timeService;
        readonly TimeSpan _maxTimeOffset = TimeSpan.FromMinutes(1);

        public TimeLogger(ITimeService timeService)
        {
            _timeService = timeService;
        }

        public void LogTimes(ITimeLoggerDelegate handler = null)
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            var t1 = _timeService.NetworkTime;
            stopwatch.Stop();

            var offset = DateTime.Now - t1;
            // Latency is subtracted from the absolute offset. For example, local ahead by 90 s
            // with a 2000 ms fetch gives 88 s, which is over the limit; a positive offset picks
            // the "ahead" wording.
            var offsetWithLatency = offset.Duration() - TimeSpan.FromMilliseconds(stopwatch.ElapsedMilliseconds);

            Logger.Info("Network time: " + t1.ToString("s"));
            if (offsetWithLatency > _maxTimeOffset)
            {
                var behindAhead = offset.Ticks > 0 ? AppResources.ClockDriftAhead : AppResources.ClockDriftBehind;
                Logger.Warn($"Local time - server time is {offset.TotalSeconds} seconds off");

                var message = string.Format(AppResources.ClockDriftMessage, offsetWithLatency.TotalSeconds, behindAhead);
                handler?.OnClockDriftReport(message);
            }
        }
    }
}
