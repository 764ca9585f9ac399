/*
 * A WorkManager worker that fetches the push-notification token in the background. StartWork wraps
 * the work in a future through CallbackToFutureAdapter, which calls AttachCompleter.
 * AttachCompleter starts a task that awaits GetFCMToken and then sets the completer to success, or
 * to retry so that WorkManager runs the worker again. After a successful fetch, and before
 * reporting success, it stops the FCM registration job through the background service resolved
 * from ServiceLocator. An exception during the fetch is logged and counts as a failure.
 */
using System;
using System.Threading.Tasks;
using Android.Content;
using AndroidX.Concurrent.Futures;
using AndroidX.Work;
using AlnoVio.Cross.Services;
using AlnoVio.Logging;
using Java.Lang;
using Google.Common.Util.Concurrent;
namespace AlnoVio.Cross.Droid.Workers
{
    public class FCMWorker : ListenableWorker, CallbackToFutureAdapter.IResolver
    {
        public const string TAG = "FCMWorker";

        private Context context;
        private WorkerParameters workerParameters;

        public FCMWorker(Context context, WorkerParameters workerParameters) : base(context, workerParameters)
        {
            this.context = context;
            this.workerParameters = workerParameters;
        }

        public override IListenableFuture StartWork()
        {
            Logger.Info("Starting FCMRegistrationService...");

            // GetFuture calls AttachCompleter right away, with a completer tied to the future it
            // returns.
            return CallbackToFutureAdapter.GetFuture(this);
        }

        public Java.Lang.Object AttachCompleter(CallbackToFutureAdapter.Completer p0)
        {
            // The work runs in the background and the completer is set with its outcome.
            Task.Run(async () =>
            {
                var res = await this.GetFCMTokenAsync();

                if (res)
                {
                    // Only a successful fetch stops the registration job, and this runs before the
                    // result is set.
                    this.StopFCMService();
                }

                p0.Set(res ? ListenableWorker.Result.InvokeSuccess() : ListenableWorker.Result.InvokeRetry());
            });

            // The returned object is only a tag the adapter uses to describe the future when
            // debugging.
            return TAG;
        }

        private void StopFCMService()
        {
            var BGS = ServiceLocator.Current.Resolve<AlnoVio.Core.Services.IBackgroundService>();

            BGS.StopFCMRegistrationJob();
        }

        private async Task<bool> GetFCMTokenAsync()
        {
            // Stays false when the fetch throws, which leads to a retry result.
            var res = false;
            try
            {
                res = await PushNotificationRegistrationProcess.GetFCMToken().ConfigureAwait(false);
                Logger.Info($"Result of GetFCMTokenAsync: {res}");
                return res;
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex.Message);
            }
            return res;
        }
    }
}
