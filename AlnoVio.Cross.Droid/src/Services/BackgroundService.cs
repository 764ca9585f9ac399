/*
 * Schedules background work through AndroidX WorkManager. Each public scheduling method enqueues a
 * one-time request for SyncWorker or FCMWorker under a unique work name with
 * ExistingWorkPolicy.Keep, so while a request with that name is still pending or running, a new
 * one is dropped. ScheduleFullSync also applies a 15-second debounce using LastRun and FirstRun,
 * state that lives on the instance across calls. Exceptions from WorkManager are caught and
 * logged, never rethrown.
 */
using System;
using AlnoVio.Core.Services;
using AlnoVio.Cross.Droid.Workers;
using AlnoVio.Cross.Services;
using AndroidX.Work;
using ApplicationContext = Android.App.Application;
using System.Net.Http.Headers;
using System.Net.Http;
using Newtonsoft.Json;
using AlnoVio.Core.Helpers;
using AlnoVio.Core;
using AlnoVio.Logging;

namespace AlnoVio.Cross.Droid.Services
{
    public class BackgroundService : IBackgroundService
    {
        private static readonly string FullSyncText = "brirevan-sync";
        private static readonly string FCMSyncText = "cmat-fcm-registration";
        private static readonly string BatteryTag = "battery-man";
        private DateTime LastRun;
        private bool FirstRun;
        /// <summary>
        /// Default time of day for a full sync: 04:00.
        /// </summary>
        TimeSpan _defaultSyncTime = TimeSpan.FromHours(4);
        public BackgroundService()
        {
            // FirstRun starts true so the first ScheduleFullSync call bypasses the 15-second
            // debounce.
            LastRun = TimeHelper.Now;
            FirstRun = true;
        }

        /// <summary>
        /// Enqueues a full sync worker; the target time-of-day (the default sync time
        /// when no parameter is given) is only logged.
        /// </summary>
        /// <param name="timeOfDay"></param>
        public void ScheduleFullSync(TimeSpan? timeOfDay = null)
        {
            // Example: a call at 10:00:00 sets LastRun, and a call at 10:00:10 is 10 s later,
            // which is under 15, so it is skipped; skipped calls do not update LastRun, so they do
            // not extend the window.
            if(FirstRun == false && (TimeHelper.Now - this.LastRun).TotalSeconds < 15)
            {
                Logger.Info($"ScheduleFullSync Called too Soon, skipping for now...");
                return;
            }

            FirstRun = false;
            LastRun = TimeHelper.Now;
            Logger.Info($"Schedule Full Sync Called for: {timeOfDay}");

			var syncTime = timeOfDay ?? _defaultSyncTime;
            // Example: at 09:30 with the default 4 hours, today's 04:00 has already passed, so the
            // target becomes tomorrow at 04:00, 18.5 hours ahead.
            var syncDateTime = TimeHelper.Now.Date + syncTime;
            // If sync time has past for today, then do it tomorrow
            if (syncDateTime < TimeHelper.Now)
                syncDateTime = syncDateTime.AddDays(1);


            // Casting to int truncates fractional seconds; in the 09:30 example this gives 66600.
            int secondsUntilExecution = (int)(syncDateTime - TimeHelper.Now).TotalSeconds;
            Logger.Info($"SyncTime: {syncTime} DefaultSyncTime: {_defaultSyncTime} TimeHelper Now: {TimeHelper.Now} SyncDateTime: {syncDateTime} SecondsUntilExecution: {secondsUntilExecution}");

            try {
				// The unique name ScheduleFullSync is separate from FullSync's SyncWorker name, so
				// the two paths never block each other even though both run the same SyncWorker
				// class.
				OneTimeWorkRequest fullSyncWorker = new OneTimeWorkRequest.Builder(typeof(AlnoVio.Cross.Droid.Workers.SyncWorker)).AddTag("ScheduleFullSync").Build();
				WorkManager.GetInstance(Android.App.Application.Context).BeginUniqueWork("ScheduleFullSync", ExistingWorkPolicy.Keep, fullSyncWorker).Enqueue();

			}
			catch (Exception ex)
            {
                Logger.Info($"Sync Worker [Schedule Full Sync] has encountered an issue: {ex}");
            }
        }

        /// <summary>
        /// Schedule an operation to run immediately or whenever Android OS determines one might be supported.
        /// </summary>
        /// 
        public void FullSync()
        {
            Logger.Info($"[Android Background Service] FullSync Worker Building");

            try
            {
				OneTimeWorkRequest fullSyncWorker = new OneTimeWorkRequest.Builder(typeof(AlnoVio.Cross.Droid.Workers.SyncWorker)).AddTag("SyncWorker").Build();
				// With Keep, repeated FullSync calls while a SyncWorker request is queued or
				// running add no second run.
				WorkManager.GetInstance(Android.App.Application.Context).BeginUniqueWork("SyncWorker", ExistingWorkPolicy.Keep, fullSyncWorker).Enqueue();
			}
			catch (Exception ex)
            {
                Logger.Error($"[Android Background Service] Sync Worker [Full Sync] has encountered an issue: {ex}");
            }
            

            Logger.Info($"[Android Background Service] FullSync Worker Successfully Built");
		}

		public void CustomerInfoSync()
		{
            Logger.Info($"[Android Background Service] CustomerInfoSync Called");
            try
            {
				// Runs the same SyncWorker class as FullSync, but under its own unique name,
				// CustomerInfoSyncWorker, so it queues independently of the other sync requests.
				OneTimeWorkRequest fullSyncWorker = new OneTimeWorkRequest.Builder(typeof(AlnoVio.Cross.Droid.Workers.SyncWorker)).AddTag("CustomerInfoSyncWorker").Build();
				WorkManager.GetInstance(Android.App.Application.Context).BeginUniqueWork("CustomerInfoSyncWorker", ExistingWorkPolicy.Keep, fullSyncWorker).Enqueue();
			}
			catch (Exception ex)
            {
                Logger.Error($"[Android Background Service] Sync Worker -CustomerInfo Sync- has encountered an issue: {ex}");
            }
		}

		public void StartLoggingBattery(int minuteIntervals = 30)
        {
        }


        public void StopFCMRegistrationJob()
        {
            try
            {
                Logger.Info($"Canceling FCMRegistrationService from the job dispatcher.");
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }
        }

        public void StartFCMRegistrationJob(int minuteIntervals = 60)
        {
            try
            {
				// Unique name FCMWorker with Keep allows only one FCM registration request to be
				// pending at a time.
				OneTimeWorkRequest fcmSyncWorker = new OneTimeWorkRequest.Builder(typeof(AlnoVio.Cross.Droid.Workers.FCMWorker)).AddTag("FCMWorker").Build();
				WorkManager.GetInstance(Android.App.Application.Context).BeginUniqueWork("FCMWorker", ExistingWorkPolicy.Keep, fcmSyncWorker).Enqueue();
			}
			catch (Exception ex)
            {
                Logger.Info($"FCM Worker [FCM registration] has encountered an issue: {ex.ToString()}");
            }
        }
    }
}
