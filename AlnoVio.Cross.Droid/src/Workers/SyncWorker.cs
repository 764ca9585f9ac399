/*
 * Runs the app's background synchronization as an AndroidX WorkManager job. StartWork passes the
 * worker to CallbackToFutureAdapter, which calls AttachCompleter. AttachCompleter does the work on
 * a thread-pool task and completes the future with success or retry. Each run checks the power
 * source and API reachability. It then either only rebuilds checklists and notifications, or runs
 * a full or customer-info-only sync before rescheduling notifications. Services come from
 * ServiceLocator when an App instance exists; otherwise SetupDependencies and
 * ForceSetupDependencies build them by hand. A static semaphore lets only one sync body run at a
 * time in the process.
 */
using Android.Content;
using Android.Runtime;
using AndroidX.Concurrent.Futures;
using AndroidX.Work;
using AlnoVio.Core;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Data;
using AlnoVio.Core.Helpers;
using AlnoVio.Core.Services;
using AlnoVio.Cross.Droid.Controls;
using AlnoVio.Cross.Services;
using Google.Common.Util.Concurrent;
using AlnoVio.Logging;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ApiDataCache = AlnoVio.Core.Services.ApiDataCache;
using Xamarin.Essentials;
using AlnoVio.Cross.Droid.Services;

namespace AlnoVio.Cross.Droid.Workers
{
    /// <summary>
    /// Implements IResolver so it can pass itself to CallbackToFutureAdapter.GetFuture. The adapter
    /// then calls AttachCompleter with the completer that finishes the future StartWork returned.
    /// </summary>
    public class SyncWorker : ListenableWorker, CallbackToFutureAdapter.IResolver
    {
        /// <summary>
        /// Supplies the token AttemptSync hands on to both sync methods; it is created once per
        /// worker instance in the constructor.
        /// </summary>
        private CancellationTokenSource _cts = null;

        /// <summary>
        /// Static, so every SyncWorker instance in the process shares it. With a count of 1 it
        /// serializes Sync and SyncCustomerInfoOnly even when two workers run at once.
        /// </summary>
        private static SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1, 1);
        private static int syncFailures = 0;

        /// <summary>
        /// TAG is also the label AttachCompleter returns to the adapter. When TAG_customerinfo is
        /// among the worker's tags, the run becomes a customer-info-only sync.
        /// </summary>
        public const string TAG = "SyncWorker";
        public const string TAG_customerinfo = "CustomerInfoSyncWorker";
        public const string TAG_schedule = "ScheduleFullSync";

        Context context;
        WorkerParameters workerParameters;
        ISyncService syncService;
        ISettingsService settingsService;
        IAuthenticationService authService;
        IPushNotificationRegistrationService pnRegistration;
        INotificationService notificationService;
        IApiDataService dataService;
        IMaintenanceService maintenanceService;
        ITimeService timeService;
        IDeviceInfoService deviceInfoService;
        IChecklistService checklistService;
        ICustomerInfoService customerInfoService;

        /// <summary>
        /// Per-run state. ApiCheck and AttemptSync write Reschedule directly, and AttachCompleter
        /// reads Reschedule and AlarmReschedule at the end to choose between retry and success.
        /// </summary>
        protected bool Reschedule;
        protected bool AlarmReschedule;
        protected bool ApiReachable;
        protected bool OnBattery;

        /// <summary>
        /// Passed to RefreshTokens by the customer-info path, and cleared after every token refresh
        /// attempt in either sync path.
        /// </summary>
        private bool forceRefresh;

        public SyncWorker(Context context, WorkerParameters workerParameters) : base(context, workerParameters)
        {
            this.context = context;
            this.workerParameters = workerParameters;
            Reschedule = false;
            AlarmReschedule = false;
            ApiReachable = false;
            OnBattery = false;
            Logger.Info("[SyncWorker Constructor Called]");

            SetupDependencies();
            _cts = new CancellationTokenSource();
        }

        /// <summary>
        /// Returns at once. GetFuture calls AttachCompleter synchronously, and the future completes
        /// later when the background task calls Set on the completer.
        /// </summary>
        public override IListenableFuture StartWork()
        {
            Logger.Info("[Sync Worker] Sync job started at " + TimeHelper.Now.ToString("t"));
            return CallbackToFutureAdapter.GetFuture(this);
        }

        public override void OnStopped()
        {
            Logger.Info("[Sync Worker] Worker Stopped at " + TimeHelper.Now.ToString("t") + "...");
            base.OnStopped();
        }

        /// <summary>
        /// Starts the run on a thread-pool task and returns immediately. Inside the task, the power
        /// source and API reachability pick one of three branches. An exception in any branch is
        /// logged and the run still completes, using whatever Reschedule and AlarmReschedule held
        /// when it was thrown. If either flag is true the completer gets Result.Retry, so
        /// WorkManager runs the job again under its backoff; otherwise it gets Result.Success.
        /// </summary>
        public Java.Lang.Object AttachCompleter(CallbackToFutureAdapter.Completer p0)
        {
            var cancellationToken = _cts.Token;

            bool success = false;

            Task.Run(async () =>
            {
                try
                {
                    // A run is customer-info-only when the work was enqueued with the
                    // TAG_customerinfo tag; any other tag set gets the full sync.
                    var customerInfo = workerParameters.Tags.Contains(TAG_customerinfo);
                    Reschedule = false;
                    AlarmReschedule = false;
                    OnBattery = false;
                    OnBattery = IsOnBattery();

                    // These three are resolved again on every run; ForceSetupDependencies may have
                    // filled them with fresh instances in the constructor, and those are kept when
                    // the container has none.
                    deviceInfoService = ServiceLocator.Current?.Resolve<IDeviceInfoService>() ?? deviceInfoService;
                    checklistService = ServiceLocator.Current?.Resolve<IChecklistService>() ?? checklistService;
                    timeService = ServiceLocator.Current?.Resolve<ITimeService>() ?? timeService;

                    // ApiCheck skips the network probe when OnBattery is true and returns false.
                    // That result is irrelevant here, because the battery branch below is tested
                    // first.
                    ApiReachable = await ApiCheck(deviceInfoService);

                    //Schedule Notifications - Battery
                    if (OnBattery)
                    {
                        Logger.Info("[Sync Worker] Device on Battery... attempting to schedule Notifications...");
                        // Reschedule is true only while the local work runs. If CreateChecklists
                        // throws, the flag stays true and the run ends in retry. Once both steps
                        // pass, it is cleared and only AlarmReschedule decides.
                        Reschedule = true;
                        checklistService?.CreateChecklists();
                        AlarmReschedule = await ScheduleNotifications();
                        Reschedule = false;
                    }
                    //Schedule Notifications - API is Unreachable
                    else if (!ApiReachable)
                    {
                        Logger.Info("[Sync Worker] Api is Unreachable, attempting to schedule Notifications...");
                        // Unlike the battery branch, Reschedule stays true, so an unreachable API
                        // always ends the run with a retry after the local checklists and
                        // notifications are refreshed.
                        Reschedule = true;
                        checklistService?.CreateChecklists();
                        AlarmReschedule = await ScheduleNotifications();
                    }
                    else
                    {
                        //Sync -
                        Logger.Info("[Sync Worker] Api Reachable, starting with data sync...");
                        // AttemptSync picks the customer-info or full sync from the tag and, for
                        // full runs, also schedules the next full sync; its result overwrites
                        // Reschedule.
                        Reschedule = await AttemptSync(customerInfo, cancellationToken);

                        //Schedule Notifications
                        AlarmReschedule = await ScheduleNotifications();
                    }
                }
                catch (Exception e)
                {
                    // Not rethrown: the future is always completed, and the flag values reached so
                    // far decide between retry and success.
                    Logger.Error("[Sync Worker] Issue encountered while attempting Sync: " + e.ToString());
                }
                //Reschedule
                if (Reschedule || AlarmReschedule)
                {
                    Logger.Info($"[Sync Worker] Reschedule: {Reschedule} - AlarmReschedule: {AlarmReschedule} - Rescheduling sync job...");
                    // UI listeners are told the sync completed only when an App instance exists;
                    // the dispatch is marshalled to the main thread.
                    if (_isAppRunning)
                    {
                        App.RunOnMainThread(() => (App.Current as App)?.DispatchSynchronizationCompleted());
                    }
                    //Push the logs
                    await PushLogs();
                    // InvokeRetry makes WorkManager run this work request again. Unlike the
                    // success path, logs were pushed above even when on battery.
                    return p0.Set(Result.InvokeRetry());
                }
                //Job Success!
                if (_isAppRunning) //Not running, nothing to refresh
                {
                    App.RunOnMainThread(() =>
                    {
                        ((App)App.Current).DispatchSynchronizationCompleted();
                    });
                }
                //Battery Life Care
                if (!OnBattery)
                {
                    // In the success path, logs are pushed only when the device is not on battery.
                    await PushLogs();
                }
                else
                {
                    Logger.Warn("[Sync Worker] On battery - Skipping log push...");
                }
                Logger.Info("[Sync Worker] SyncWorker Jobs Successful!");
                return p0.Set(Result.InvokeSuccess());
            });

            // The returned object is only a label the adapter uses to describe the future; the
            // actual result comes from p0.Set inside the task.
            return new Java.Lang.String(TAG);
        }

        /// <summary>
        /// Returns the maintenance service's result, or false when the push throws. If
        /// maintenanceService is null, the null-conditional call yields a null task; awaiting it
        /// throws, and the catch turns that into false as well.
        /// </summary>
        private async Task<bool> PushLogs()
        {
            var success = false;
            try
            {
                Logger.Info("[Sync Worker] Attempting to push logs...");
                success = await maintenanceService?.PushLogs();
                Logger.Info("[Sync Worker] Push logs attempt finished.");
            }
            catch (Exception e)
            {
                Logger.Error("[Sync Worker] Issue encountered while attempting to Push Logs: " + e.ToString());
                return success;
            }
            return success;
        }

        /// <summary>
        /// Re-resolves the notification and maintenance services, keeping the current ones if the
        /// container has none, then cancels and reschedules notifications. It returns true only
        /// when something in the try throws; AttachCompleter stores that in AlarmReschedule to
        /// force a retry. It contains no awaits, so it runs synchronously.
        /// </summary>
        private async Task<bool> ScheduleNotifications()
        {
            var flag = false;
            try
            {
                notificationService = ServiceLocator.Current?.Resolve<INotificationService>() ?? notificationService;
                maintenanceService = ServiceLocator.Current?.Resolve<IMaintenanceService>() ?? maintenanceService;
                Logger.Info("[Sync Worker] Canceling notifications...");
                maintenanceService?.CancelNotificationsFromBackground(notificationService);
                Logger.Info("[Sync Worker] Scheduling notifications...");
                maintenanceService?.ScheduleNotificationsFromBackground(notificationService, true);
                flag = false;
            }
            catch (Exception e)
            {
                Logger.Error("[Sync Worker] Issue encountered while scheduling Notifications, flagging for later schedule:" + e.ToString());
                flag = true;
            }
            return flag;
        }

        /// <summary>
        /// Runs one of the two sync paths only when ApiReachable is set, writing the outcome to the
        /// Reschedule field; an unreachable API or an exception sets Reschedule to true. The
        /// finally block calls ScheduleSync for every run not tagged customer-info, including runs
        /// that failed or threw.
        /// </summary>
        private async Task<bool> AttemptSync(bool customerInfo, CancellationToken cancellationToken)
        {
            var reschedule = false;

            try
            {
                if (ApiReachable)
                {
                    if (customerInfo)
                    {
                        Logger.Info("[Sync Worker] CustomerInfo Sync Only");
                        Reschedule = await SyncCustomerInfoOnly(cancellationToken);
                    }
                    else
                    {
                        Logger.Info("[Sync Worker] Sync Now Executing...");
                        Reschedule = await Sync(cancellationToken);
                    }
                }
                else
                {
                    Logger.Info("[Sync Worker] Unable to reach API!");
                    Reschedule = true;
                }

            }
            catch (Exception e)
            {
                Logger.Error("[Sync Worker] Error during SyncJobService.OnStartJob(). " + e.ToString());
                Reschedule = true;
            }
            finally
            {
                Logger.Info("[Sync Worker] Sync job finished at " + TimeHelper.Now.ToString("t"));
                
                if (!customerInfo)
                {
                    Logger.Info("[Sync Worker] Scheduling next full sync...");
                    maintenanceService?.ScheduleSync();
                }
            }

            return reschedule;
        }

        /// <summary>
        /// Returns false without probing when on battery or when no device info service is
        /// available. A failed probe or a thrown exception also sets Reschedule, so the run ends in
        /// retry unless a later step clears it.
        /// </summary>
        private async Task<bool> ApiCheck(IDeviceInfoService deviceInfoService)
        {
            var apiReachable = false;

            if (OnBattery)
            {
                Logger.Warn($"[Sync Worker] On battery - API Check irrelevant...");
                return false;
            }

            try
            {
                if (deviceInfoService == null)
                {
                    Logger.Info($"[Sync Worker] DeviceInfoService unavailable! API status not discernable...");
                    return false;
                }

                apiReachable = await deviceInfoService?.IsApiReachable();
                if (apiReachable)
                {
                    Logger.Info($"[Sync Worker] Api is Reachable...");
                }
                else
                {
                    Logger.Info($"[Sync Worker] Api is not Reachable...");
                    Reschedule = true;
                }
            }
            catch (Exception e)
            {
                Logger.Error($"[Sync Worker] " + e.Message);
                Reschedule = true;
            }

            return apiReachable;
        }

        /// <summary>
        /// Only BatteryPowerSource.Battery counts. AC, USB, wireless and unknown sources return
        /// false. If reading the power source throws, the device is treated as on battery, which
        /// skips the API probe and the sync and takes the local-only branch.
        /// </summary>
        private bool IsOnBattery()
        {
            var battery = false;
            try
            {
                var powerSource = Battery.PowerSource;
                switch (powerSource)
                {
                    case BatteryPowerSource.Battery:
                        battery = true;
                        break;
                }
            }
            catch (Exception e)
            {
                Logger.Error($"Battery Could not be checked... Flagging true: {e}");
                battery = true;
            }

            return battery;
        }

        /// <summary>
        /// True when App.Current is set. This decides whether services come from the container and
        /// whether UI sync events are dispatched.
        /// </summary>
        private bool _isAppRunning => App.Current != null;
        /// <summary>
        /// These flags belong to this worker instance only; exclusion across instances comes from
        /// the static semaphore. IsSyncLocked is a public switch that both sync methods check
        /// before starting.
        /// </summary>
        public bool IsSyncCustomerInfoRunning { get; private set; }
        public bool IsFullSyncRunning { get; private set; }
        public bool IsSyncLocked
        {
            get; set;
        }

        /// <summary>
        /// Refreshes tokens, purges local data when the refresh succeeded, pushes local changes and
        /// then pulls server data, all under the shared semaphore. An UnauthorizedAccessException
        /// from the refresh leads to sign-out: pending activities are cancelled, tokens are reset
        /// and an authentication-changed event is dispatched. The finally block dispatches
        /// completion for a running app, clears IsFullSyncRunning and releases the semaphore, also
        /// on the sign-out early return.
        /// </summary>
        private async Task<bool> Sync(CancellationToken cancellationToken)
        {
            bool success = false;

            // Checked before the semaphore, so a locked or already-running instance returns at
            // once instead of queuing behind another sync.
            if (IsSyncLocked || IsFullSyncRunning)
            {
                Logger.Info($"Unable to perform sync. Sync is locked by another process. Sync Locked: {IsSyncLocked}, Is Sync Running: {IsFullSyncRunning}");
                return success;
            }

            try
            {
                SetupDependencies();
                maintenanceService?.DisplayServiceStatus();
            }
            catch (Exception e)
            {
                Logger.Info($"Something went wrong while resolving MaintenanceService: {e}");
            }

            // Set before waiting on the semaphore, so a second Sync call on this instance returns
            // early while the first is still queued.
            IsFullSyncRunning = true;

            // Captured once, so the started, completed and time-service decisions all use the same
            // answer even if App.Current changes during the sync.
            var isRunning = _isAppRunning;

            // await semaphore
            await _semaphoreSlim.WaitAsync();

            // do work
            try
            {
                var signOut = false;

                Logger.Info($"[Sync Worker] Api Reachable: [ " + ApiReachable.ToString() + " ] Connection Open: [ " + deviceInfoService.IsConnected + " ]");

                try
                {
                    var refreshRes = false;
                    //Purge unsynced data before pulling
                    if (ApiReachable)
                    {
                        Logger.Info("[Sync Worker] API is reachable. Refresh Token if necessary.");
                        try
                        {
                            if (dataService != null)
                            {
                                refreshRes = await dataService.RefreshTokens(false, true).ConfigureAwait(false);
                            }
                            else
                            {
                                Logger.Info($"DataService not found!");
                            }
                            Logger.Info($"[Sync Worker] Token Refresh Result: {refreshRes}");
                        }
                        catch (UnauthorizedAccessException e)
                        {
                            // The rethrow skips the purge and the whole push/pull block and lands
                            // in the outer UnauthorizedAccessException handler; signOut then
                            // triggers the sign-out steps further down.
                            signOut = true;
                            throw e;
                        }
                        catch (Exception e)
                        {
                            // Any other refresh failure is only logged. refreshRes stays false, so
                            // the purge and the LastSyncDateTime update are skipped, but push and
                            // pull still run.
                            Logger.Error($"Error encountered while refreshing tokens: {e}");
                        }
                        finally
                        {
                            forceRefresh = false;
                        }

                        // Example: refresh returns true, so the run does PurgeData, push, pull and
                        // writes LastSyncDateTime. Refresh returns false, so there is no purge and
                        // no timestamp, but push and pull still run.
                        if (refreshRes)
                        {
                            Logger.Info("[Sync Worker] Purging data...");
                            await maintenanceService.PurgeData();
                        }
                    }
                    else
                    {
                        // Reached only when ApiReachable is false. The .Result call blocks this
                        // thread on a fresh reachability probe just to log it.
                        Logger.Info($"[Sync Worker] Connection Failure: (OS) Connection Verified? {deviceInfoService?.IsConnected}, Api Reachable? {deviceInfoService?.IsApiReachable().Result}");
                        Logger.Warn($"[Sync Worker] API is NOT reachable - Skipping Purge");
                    }

                    var isAlreadySyncing = false;
                    if (!ApiReachable)
                    {
                        Logger.Info($"[Sync Worker] Connection Failure: (OS) Connection Verified? {deviceInfoService?.IsConnected}, Api Reachable? {deviceInfoService?.IsApiReachable().Result}");
                        Logger.Warn($"[Sync Worker] Not connected, skipped full sync. Attempting to create checklists...");
                    }
                    else
                    {
                        Logger.Info($"[Sync Worker] Full sync started.");

                        try
                        {
                            // When a running app already reports IsSyncing, no started event is
                            // dispatched and the pull below is skipped; the push still runs.
                            if (isRunning)
                            {
                                isAlreadySyncing = ((App)App.Current).IsSyncing;
                                if (!isAlreadySyncing)
                                {
                                    App.RunOnMainThread(() =>
                                    {
                                        ((App)App.Current).DispatchSynchronizationStarted();
                                    });
                                }
                            }

                            try
                            {
                                Logger.Info($"[Sync Worker] Pushing local updates...");
                                await maintenanceService?.PushData();
                                Logger.Info($"[Sync Worker] Pushing local updates finished.");
                            }
                            catch (UnauthorizedAccessException e)
                            {
                                // Rethrown so the handler below can mark the sync as unauthorized.
                                // Any other push error is only logged, and the pull still runs.
                                throw e;
                            }
                            catch (Exception e)
                            {
                                Logger.Error("[Sync Worker] Error pushing local updates. " + e.Message);
                            }

                            try
                            {
                                Logger.Info($"[Sync Worker] Pulling data...");

                                if (isAlreadySyncing)
                                {
                                    Logger.Info($"[Sync Worker] Syncing already in progress by another area of the app. Skipping pulling data...");
                                }
                                else
                                {
                                    await maintenanceService?.PullData();
                                    Logger.Info($"Pulling data finished.");
                                }
                            }
                            catch (UnauthorizedAccessException e)
                            {
                                throw e;
                            }
                            catch (Exception e)
                            {
                                Logger.Error("[Sync Worker] Error pulling data. " + e.Message);
                            }
                        }
                        catch (UnauthorizedAccessException e)
                        {
                            // Clearing refreshRes keeps LastSyncDateTime from being written.
                            // Unlike the refresh path, signOut stays false here, so tokens are not
                            // reset.
                            Logger.Info($"[Sync Worker] Unable to complete sync! Unauthorized access exception during push or pull process. Message: {e.Message}");
                            refreshRes = false;
                            success = false;
                        }
                        catch (Exception e)
                        {
                            Logger.Error(e.ToString());
                        }

                        if (refreshRes)
                        {
                            Logger.Info($"[Sync Worker] Full sync finished.");
                            // Written only when the refresh succeeded and neither push nor pull
                            // raised an authorization error. Other push or pull errors are logged
                            // and do not prevent the update.
                            settingsService.AddOrUpdate("LastSyncDateTime", TimeHelper.Now);
                        }
                    }

                    if (!isRunning)
                    {
                        //we haven't start the app, we don't need the offset anymore
                        timeService.Stop();
                    }
                }
                catch (UnauthorizedAccessException z)
                {
                    // Reached by the rethrown refresh error. The time service is stopped here too,
                    // because the normal stop above was skipped.
                    Logger.Error($"[Sync Worker] Error unable to complete sync. Unauthorized!!! " + z.ToString());
                    success = false;
                    if (!isRunning)
                        timeService.Stop();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.ToString());
                    success = false;
                    if (!isRunning)
                        timeService.Stop();
                }

                try
                {
                    // Runs after the handlers above, so sign-out happens regardless of what they
                    // logged. The early return still passes through the finally. With no App
                    // instance the dispatch throws; the catch logs it after tokens were already
                    // reset.
                    if (signOut == true)
                    {
                        maintenanceService.CancelPendingActivities();
                        settingsService.ResetTokens();
                        ((App)App.Current).DispatchAuthenticationChanged(false, false);
                        return false;
                    }
                }
                catch (Exception e2)
                {
                    Logger.Error(e2.ToString());
                }
            }
            finally
            {
                // send dispatch sync completed
                if (isRunning)
                {
                    // Completion is dispatched whenever the app was running at the start, even
                    // when no started event was sent because another sync was in progress.
                    App.RunOnMainThread(() =>
                    {
                        ((App)App.Current).DispatchSynchronizationCompleted();
                    });
                }

                // is full sync is no longer running
                IsFullSyncRunning = false;

                // release semaphore
                _semaphoreSlim.Release();
            }

            return success;
        }

        /// <summary>
        /// Probes the API up to three times, refreshes tokens, then refreshes customer info, under
        /// the same semaphore as Sync. Unlike Sync, a failed token refresh is an error that aborts
        /// the pull, and an API still unreachable after the retries only logs and skips the work.
        /// An exception from the reachability probe escapes the method after the finally block has
        /// run, and AttemptSync's catch handles it.
        /// </summary>
        private async Task<bool> SyncCustomerInfoOnly(CancellationToken cancellationToken)
        {
            bool success = false;

            // IsSyncCustomerInfoRunning is separate from IsFullSyncRunning, so each flag guards
            // only its own path on this instance; the semaphore still makes the two paths wait for
            // each other.
            if (IsSyncLocked || IsSyncCustomerInfoRunning)
            {
                Logger.Info($"[Sync Worker] Unable to perform sync. Sync is locked by another process. Sync Locked: {IsSyncLocked}, Is Sync Running: {IsSyncCustomerInfoRunning}");
                return success;
            }
            IsSyncCustomerInfoRunning = true;

            var isRunning = _isAppRunning;
            var signOut = false;

            // await semaphore
            await _semaphoreSlim.WaitAsync();

            // do work
            try
            {
                SetupDependencies();
                var apiReachable = false;
                // Worst case: three failed probes, each followed by a 5000 ms delay, which is
                // about 15 seconds plus probe time, because the delay also runs after the last
                // attempt.
                for (var i = 0; i < 3; i++) //Trying three times to connect. Waiting 5 seconds between each attempt
                {
                    apiReachable = await deviceInfoService.IsApiReachable();
                    if (apiReachable)
                    {
                        break;
                    }
                    Logger.Info($"[Sync Worker] Api is not Reachable. Waiting 5 seconds and trying again...");

                    try
                    {
                        await Task.Delay(5000);
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e.Message);
                    }
                }

                if (apiReachable)
                {
                    Logger.Info($"[Sync Worker] API is reachable.");
                }
                else
                {
                    Logger.Warn($"[Sync Worker] API is NOT reachable.");
                }

                try
                {
                    if (!apiReachable)
                    {
                        Logger.Info($"[Sync Worker] Connection Failure: (OS) Connection Verified? {deviceInfoService.IsConnected}, Api Reachable? {deviceInfoService.IsApiReachable().Result}");
                        Logger.Warn($"[Sync Worker] Not connected, skipped customer info sync.");
                    }
                    else
                    {
                        Logger.Info($"[Sync Worker] Customer info sync started.");

                        try
                        {
                            var isAlreadySyncing = false;
                            if (isRunning)
                            {
                                isAlreadySyncing = ((App)App.Current).IsSyncing;
                                if (!isAlreadySyncing)
                                {
                                    App.RunOnMainThread(() =>
                                    {
                                        ((App)App.Current).DispatchSynchronizationStarted();
                                    });
                                }
                            }

                            Logger.Info($"[Sync Worker] Customer info sync started. Refresh Token if necessary.");
                            try
                            {
                                // A false result is turned into an exception, so the pull is
                                // skipped and the outer handler logs the failure.
                                var refreshRes = await dataService.RefreshTokens(forceRefresh, true).ConfigureAwait(false);
                                Logger.Info($"[Sync Worker] Token Refresh Result: {refreshRes}");
                                if (!refreshRes)
                                {
                                    throw new Exception("[Sync Worker] Unable to refresh token during sync.");
                                }
                            }
                            catch (UnauthorizedAccessException e)
                            {
                                // signOut is recorded before rethrowing. The matching handler
                                // below logs without rethrowing, so the sign-out block further
                                // down runs.
                                signOut = true;
                                throw e;
                            }
                            catch (Exception e)
                            {
                                // Other errors, including the refresh-failed exception, pass to
                                // the handler below, which logs them and rethrows to the outer
                                // handler.
                                throw e;
                            }
                            finally
                            {
                                forceRefresh = false;
                            }

                            Logger.Info($"[Sync Worker] Pulling customerinfo data...");

                            if (isAlreadySyncing)
                            {
                                Logger.Info($"[Sync Worker] Syncing already in progress by another area of the app. Skipping pulling data...");
                            }
                            else
                            {
                                // If customerInfoService is null, the null-conditional yields a
                                // null task and awaiting it throws; that is handled as a pull
                                // error.
                                await customerInfoService?.RefreshCustomerInfo(false);
                                Logger.Info($"[Sync Worker] Pulling customerinfo data finished.");
                            }
                        }
                        catch (UnauthorizedAccessException z)
                        {
                            Logger.Error("[Sync Worker] Error unable to complete sync. Unauthorized!!! " + z.ToString());
                            success = false;
                        }
                        catch (Exception e)
                        {
                            Logger.Error("[Sync Worker] Error pulling data. " + e.Message);
                            // Rethrowing skips the finished log and the normal time-service stop;
                            // the outer handler stops the time service instead.
                            throw e;
                        }
                        Logger.Info($"[Sync Worker] Customer info sync finished.");
                    }

                    if (!isRunning)
                    {
                        //we haven't start the app, we don't need the offset anymore
                        timeService.Stop();
                    }
                }
                catch (UnauthorizedAccessException z)
                {
                    Logger.Error("[Sync Worker] Error unable to complete sync. Unauthorized!!! " + z.ToString());
                    success = false;
                    if (!isRunning)
                        timeService.Stop();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.ToString());
                    success = false;
                    if (!isRunning)
                        timeService.Stop();
                }

                try
                {
                    // Same sign-out sequence as in Sync, reached only when the token refresh
                    // raised an authorization error.
                    if (signOut == true)
                    {
                        maintenanceService.CancelPendingActivities();
                        settingsService.ResetTokens();
                        ((App)App.Current).DispatchAuthenticationChanged(false, false);
                        return false;
                    }
                }
                catch (Exception e2)
                {
                    Logger.Error(e2.ToString());
                }
            }
            finally
            {
                // Unlike Sync, the dispatch is wrapped in a try, so a failure there cannot skip
                // the semaphore release. The running flag is cleared after the release.
                try
                {
                    // send dispatch sync completed
                    if (isRunning)
                    {
                        App.RunOnMainThread(() =>
                        {
                            ((App)App.Current).DispatchSynchronizationCompleted();
                        });
                    }
                }
                catch(Exception e)
                {
                    Logger.Error(e.Message);
                }

                // release semaphore
                _semaphoreSlim.Release();

                // is full sync is no longer running
                IsSyncCustomerInfoRunning = false;
            }
            
            return success;
        }


        /// <summary>
        /// With an App instance, services come from the container, with hand-built
        /// DeviceInfoService and NotificationService as fallbacks. If the maintenance,
        /// notification, device or data service is still missing, ForceSetupDependencies rebuilds
        /// the set. Without an App, everything is rebuilt. Failures are only logged, and any field
        /// not yet assigned keeps its previous value. In this method, checklistService and
        /// timeService are assigned only through ForceSetupDependencies.
        /// </summary>
        private void SetupDependencies()
        {
            Logger.Info($"[Sync Worker] Setting up dependencies for background service...");

            try
            {
                if (_isAppRunning)
                {
                    Logger.Info($"[Sync Worker] App is running - resolving dependencies from app's dependency container...");

                    settingsService = ServiceLocator.Current?.Settings;
                    deviceInfoService = ServiceLocator.Current?.Resolve<IDeviceInfoService>() ?? new DeviceInfoService(settingsService);
                    maintenanceService = ServiceLocator.Current?.Resolve<IMaintenanceService>();
                    notificationService = ServiceLocator.Current?.Resolve<INotificationService>() ?? new NotificationService();
                    dataService = ServiceLocator.Current?.Resolve<IApiDataService>();
                    customerInfoService = ServiceLocator.Current?.Resolve<ICustomerInfoService>();
                    maintenanceService?.DisplayServiceStatus();

                    if (maintenanceService == null || notificationService == null || deviceInfoService == null || dataService == null)
                    {
                        Logger.Info($"[Sync worker] Necessary services are not resolved, Forcing new setup...");
                        ForceSetupDependencies();
                    }
                }
                else
                {
                    Logger.Info($"[Sync Worker] App is NOT running - instantiating new dependencies...");
                    ForceSetupDependencies();
                    maintenanceService?.DisplayServiceStatus();
                }
            }
            catch (Exception e)
            {
                Logger.Info($"SetupDependencies() failed: {e}");
            }
        }

        /// <summary>
        /// Builds a full service graph: every call creates a new database, file system service,
        /// data cache and Android time source. Each other service comes from ServiceLocator when
        /// possible, otherwise it is constructed from those pieces. Localization, logging,
        /// assessment, task response, message and customer info services have no fallback and are
        /// passed on as null when the locator has none.
        /// </summary>
        private void ForceSetupDependencies()
        {
            try
            {
                Logger.Info($"[Sync Worker] Force instantiating new dependencies where necessary...");

                var sqliteDatabase = new SqliteRensaZaDatabase();

                var fsService = new FileSystemService(PCLStorage.FileSystem.Current);

                var dataCache = new ApiDataCache(fsService);

                // This local shadows the timeService field; it is the raw Android time source that
                // the TimeService built below wraps.
                var timeService = new AndroidSystemTimeService();

                var customerInfoService = ServiceLocator.Current?.Resolve<ICustomerInfoService>();
                this.customerInfoService = customerInfoService;

                var localizationService = ServiceLocator.Current?.Resolve<ILocalizationService>();

                var logService = ServiceLocator.Current?.Resolve<ITimedLogService>();

                var assessmentService = ServiceLocator.Current?.Resolve<IAssessmentService>();

                var wardenService = ServiceLocator.Current?.Resolve<ICustomerTaskResponseService>();

                var messageService = ServiceLocator.Current?.Resolve<IMessageService>();

                settingsService = ServiceLocator.Current?.Settings ?? new SettingsService();

                deviceInfoService = ServiceLocator.Current?.Resolve<IDeviceInfoService>() ?? new DeviceInfoService(settingsService);

                notificationService = ServiceLocator.Current?.Resolve<INotificationService>() ?? new NotificationService();

                //Dependencies for the new DialogService constructor
                var cp = new ColorPicker();
                var dialogSvc = new DialogService(cp);

                dataService = ServiceLocator.Current?.Resolve<IApiDataService>() ?? new ApiDataService(new ApiClient(), deviceInfoService, fsService, dataCache, settingsService, sqliteDatabase);

                this.timeService = ServiceLocator.Current?.Resolve<ITimeService>() ?? new TimeService(timeService, settingsService);

                // dataService and this.timeService are assigned above, so ChecklistService receives
                // them.
                checklistService = ServiceLocator.Current?.Resolve<IChecklistService>() ?? new ChecklistService(dataService, sqliteDatabase, fsService, notificationService, this.timeService, localizationService, settingsService, dialogSvc);

                // Always a new instance, even when the locator has one, so it receives the
                // dependencies gathered above.
                maintenanceService = new MaintenanceService(dataCache, dataService, checklistService, sqliteDatabase, notificationService, customerInfoService, localizationService, deviceInfoService, fsService, logService, this.timeService, settingsService, assessmentService, wardenService, messageService, dialogSvc);

                maintenanceService?.DisplayServiceStatus();
            }
            catch (Exception e)
            {
                Logger.Info($"ForceSetupDependencies() failed: {e}");
            }
        }

    }
}
