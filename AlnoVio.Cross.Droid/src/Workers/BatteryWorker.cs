/*
 * A WorkManager worker that, at most once per interval for each worker object, stores a line with
 * battery level, state and power source in the settings store under "BatteryStatus". If reading
 * the battery or writing the setting throws, the exception message is stored there instead.
 */
using AndroidX.Work;
using AlnoVio.Cross.Services;
using System;
using Xamarin.Essentials;

namespace AlnoVio.Cross.Droid.Workers
{
    public class BatteryWorker : Worker
    {
        public BatteryWorker(Android.Content.Context context, WorkerParameters workerParameters) : base(context, workerParameters)
        {
        }

        /// <summary>
        /// The field starts at MinValue, so the first DoWork on a worker object always logs.
        /// </summary>
        protected DateTime lastLogged = DateTime.MinValue;
        /// <summary>
        /// 2,000,000 ms is about 33 minutes 20 seconds.
        /// </summary>
        const int MinResumeDiffMS = 2000000;

        public override ListenableWorker.Result DoWork()
        {
            if ((DateTime.Now - lastLogged).TotalMilliseconds > MinResumeDiffMS)
            {
                LogBattery();

                lastLogged = DateTime.Now;
            }
            // Success is returned whether logging ran or was skipped, and also after a failure,
            // because LogBattery catches its own exceptions.
            return ListenableWorker.Result.InvokeSuccess();
        }
        public static void LogBattery()
        {
            try
            {
                var _ = Battery.ChargeLevel;
                var nullCheck = ServiceLocator.Current.Settings;

                if(nullCheck != null)
                {
                    // ChargeLevel runs from 0.0 to 1.0, so a level of 0.42 is stored as 42%.
                    var batteryValue = Battery.ChargeLevel * 100;
                    var batteryState = Battery.State;
                    var powerSource = Battery.PowerSource;

                    var outputString = $"[Battery Worker] Time: {DateTime.Now} Device battery level: {batteryValue}% ({batteryState}) Power source: {powerSource}";
                    ServiceLocator.Current.Settings.AddOrUpdate("BatteryStatus", outputString);
                }
                else
                {
                    var _noop = Battery.ChargeLevel;
                    ServiceLocator.Current.Settings?.AddOrUpdate("BatteryStatus", $"Error checking device battery level. Battery Status Active: {true} / Settings Active: {ServiceLocator.Current.Settings != null}");
                }
            }
            catch (Exception e)
            {
                // This write is skipped if Settings is null.
                ServiceLocator.Current.Settings?.AddOrUpdate("BatteryStatus", $"Error checking device battery level. {e.Message}");
            }
        }
    }
}
