/*
 * Runs the Android background synchronisation between the local store and the API, either as a
 * full push, pull and log-upload cycle or as a refresh of customer info only. Both entry points
 * share one static single-slot semaphore, so only one sync of either kind runs at a time across
 * every instance. Both rebuild their collaborators through SetupDependencies. When a Xamarin.Forms
 * Application exists they come from the app's ServiceLocator; otherwise a fresh object graph is
 * built. Each sync checks API reachability up to three times, refreshes tokens, does its work and
 * signs the user out if token refresh throws UnauthorizedAccessException. A full sync that hits an
 * unauthorized push or pull schedules a retry with a growing delay and forces a token refresh on
 * the next run.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AlnoVio.Core;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Data;
using AlnoVio.Core.Helpers;
using AlnoVio.Core.Models;
using AlnoVio.Core.Resources;
using AlnoVio.Core.Services;
using AlnoVio.Cross.Services;
using AlnoVio.Logging;
using Xamarin.Forms;
using AlnoVio.Cross.Droid.Services;
using AlnoVio.Cross.Droid.Controls;

namespace AlnoVio.Cross.Droid.BackgroundTasks
{
    /// <summary>
    /// The two per-instance running flags guard each entry point separately. The static fields
    /// carry lock and retry state across every instance.
    /// </summary>
    public class SyncService : ISyncService
    {
        /// <summary>
        /// These collaborator fields are overwritten at the start of each sync. Values left from an
        /// earlier run matter only for notificationService, which the not-running branch of
        /// SetupDependencies does not reassign.
        /// </summary>
        private ISettingsService settingsService;
        private IDeviceInfoService deviceInfoService;
        private IMaintenanceService maintenanceService;
        private IChecklistService checklistService;
        private ICustomerInfoService customerInfoService;
        private ITimeService timeService;
        private IApiDataService dataService;
        private IDialogService dialogService;
        private INotificationService notificationService;

        /// <summary>
        /// Static with one slot, so Sync and SyncCustomerInfoOnly on any instance wait for each
        /// other rather than running concurrently.
        /// </summary>
        private static SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1, 1);

        private ICustomerTaskResponseService customerTaskResponseService;
        private IMessageService customerMessageService;

        /// <summary>
        /// Set when a failed full sync schedules a retry, and passed to RefreshTokens on the next
        /// run. Both methods clear it in a finally block, so the forced refresh is attempted once
        /// whatever its outcome.
        /// </summary>
        private static bool forceRefresh = false;
        /// <summary>
        /// Counts consecutive rescheduled full-sync failures. It caps retries at three and sets the
        /// retry delay. It is static, so the count survives new SyncService instances and returns
        /// to zero only after a successful full sync.
        /// </summary>
        private static int syncFailures = 0;

        /// <summary>
        /// True when a Xamarin.Forms Application exists. This decides whether services come from
        /// the app container, whether UI events are dispatched, and whether the time service is
        /// stopped afterwards.
        /// </summary>
        private bool _isAppRunning =>
            global::Xamarin.Forms.Application.Current != null;

        /// <summary>
        /// Guards SyncCustomerInfoOnly only. It is set before waiting on the semaphore, so a second
        /// call on the same instance returns false instead of queueing.
        /// </summary>
        public bool IsSyncCustomerInfoRunning { get; private set; }
        /// <summary>
        /// Guards Sync only. Like the customer-info flag, it is raised before the semaphore wait
        /// and lowered in the finally block.
        /// </summary>
        public bool IsFullSyncRunning { get; private set; }
        /// <summary>
        /// Settable from outside. While it is true, both sync methods return false at once without
        /// touching the semaphore.
        /// </summary>
        public bool IsSyncLocked { get; set; }

        public SyncService()
        {
            Logger.Info("Initializing SyncService...");
        }

        /// <summary>
        /// Returns false when the sync is locked or already running, when push or pull is
        /// unauthorized, when an exception escapes, or when the user is signed out. An unreachable
        /// API still yields true. isUserTriggered suppresses the purge and the offline checklist
        /// creation, and it is forwarded to PullData.
        /// </summary>
        public async Task<bool> Sync(CancellationToken cancellationToken, bool isUserTriggered = false)
        {
            var res = true;

            // Rejects the call before any dependency work, so a rejected call has no side effects
            // apart from the log line.
            if (IsSyncLocked || IsFullSyncRunning)
            {
                Logger.Info($"Unable to perform sync. Sync is locked by another process. Sync Locked: {IsSyncLocked}, Is Sync Running: {IsFullSyncRunning}");
                return false;
            }

            try
            {
                // Builds a complete local service graph, then takes maintenance and notification
                // services from the container. Any exception here is only logged and the sync
                // still proceeds, because SetupDependencies replaces these fields again under the
                // lock.
                RefreshDependencies();

                maintenanceService = ServiceLocator.Current.Resolve<IMaintenanceService>();
                // If the container returns null, a new NotificationService is used, so
                // notificationService holds an instance before SetupDependencies and the
                // reschedule step read it.
                notificationService = ServiceLocator.Current.Resolve<INotificationService>() ?? new NotificationService();
                maintenanceService?.DisplayServiceStatus();
            }
            catch (Exception ex)
            {
                Logger.Info($"Something went wrong while resolving MaintenanceService: {ex}");
            }

            // isRunning is captured once, before the lock. The dialog, the completion dispatch and
            // the time-service stop all follow this snapshot even if the app starts or stops
            // during the sync.
            IsFullSyncRunning = true;
            var isRunning = _isAppRunning;

            // Waits for any sync in progress, from either method, to release the shared slot.
            await _semaphoreSlim.WaitAsync();
            try
            {
                SetupDependencies();

                var apiReachable = false;
                var signOut = false;
                bool rescheduleSync = false;

                // If the API never answers, there are three checks and three 5-second delays,
                // since the delay also follows the last failure. That is about 15 seconds before
                // the sync continues in offline mode.
                for (int i = 0; i < 3; i++)
                {
                    apiReachable = await deviceInfoService.IsApiReachable();

                    if (apiReachable) 
                        break;

                    Logger.Info("Api is not Reachable. Waiting 5 seconds and trying again...");
                    try
                    {
                        await Task.Delay(5000);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex.Message);
                    }

                }

                Logger.Info("Api Reachable: [ " + apiReachable + " ] Connection Open: [ " + deviceInfoService.IsConnected + " ]");
                try
                {
                    var refreshRes = false;

                    if (apiReachable)
                    {
                        //Make sure the tokens are still legit before pushing/pulling data
                        Logger.Info("API is reachable. Refresh Token if necessary.");

                        try
                        {
                            // forceRefresh is passed through. An UnauthorizedAccessException marks
                            // the user for sign-out and is rethrown to the outer catch, which
                            // skips push, pull and log upload. refreshRes feeds the purge,
                            // timestamp and log-upload decisions below.
                            refreshRes = await dataService.RefreshTokens(forceRefresh, true).ConfigureAwait(false);
                                Logger.Info($"Token Refresh Result: {refreshRes}");
                        }
                        catch (UnauthorizedAccessException ex)
                        {   
                            signOut = true;
                            throw ex;
                            
                        }
                        finally
                        {
                            forceRefresh = false;
                        }
                        

                        Logger.Info($"Canceling notifications...");
                        // Existing notifications are cancelled here and scheduled again after the
                        // push and pull, so they reflect the refreshed data.
                        maintenanceService.CancelNotifications();

                        /// Only purge during scheduled device sync operations, not stand up ones (triggered from UI)
                        if (!isUserTriggered & refreshRes)
                        {
                            Logger.Info($"Purging data...");
                            await maintenanceService.PurgeData();
                        }
                            
                    }

                    else
                    {
                        Logger.Info($"Connection Failure: (OS) Connection Verified? {deviceInfoService.IsConnected}, Api Reachable? {deviceInfoService.IsApiReachable()}");
                        Logger.Warn($"API is NOT reachable - Skipping Purge");
                    }

                    // Set from App.IsSyncing when the app is running. When true, the loading
                    // dialog and the pull are skipped, but local changes are still pushed.
                    var isAlreadySyncing = false;


                    if (!apiReachable)
                    {

                        Logger.Info($"Connection Failure: (OS) Connection Verified? {deviceInfoService.IsConnected}, Api Reachable? {deviceInfoService.IsApiReachable()}");

                        // Offline scheduled runs still create checklists locally. A user-triggered
                        // run with no API does nothing here and still returns true.
                        if (!isUserTriggered)
                        {
                            Logger.Warn("Not connected, skipped full sync.");
                            Logger.Info("Attempting to create checklists...");
                            checklistService.CreateChecklists();

                        }

                    }

                    else
                    {
                        Logger.Info("Full sync started.");
                        try
                        {

                            // The loading dialog is shown only when the app is alive and no other
                            // area is already syncing.
                            if (isRunning)
                            {
                                isAlreadySyncing = ((App)global::Xamarin.Forms.Application.Current).IsSyncing;

                                if (isAlreadySyncing == false)
                                    dialogService?.ShowLoading(AppResources.Syncing);
                            }

                            try
                            {
                                Logger.Info("Pushing local updates...");
                                // Other push errors are only logged, so the pull still runs.
                                // Unauthorized errors are rethrown to the catch below, which
                                // abandons the pull as well.
                                await maintenanceService.PushData();
                                Logger.Info("Pushing local updates finished.");
                            }
                            catch (UnauthorizedAccessException ex)
                            {
                                throw ex;
                            }
                            catch (Exception ex)
                            {
                                Logger.Error($"Error pushing local updates. {ex.Message}");
                            }


                            try
                            {
                                Logger.Info("Pulling data...");
                                // The pull is skipped when App.IsSyncing was true, leaving the
                                // pull to whichever area of the app started it.
                                if (isAlreadySyncing)
                                {
                                    Logger.Info($"Syncing already in progress by another area of the app. Skipping pulling data...");
                                }
                                else
                                {

                                    // Both branches call PullData with the value of
                                    // isUserTriggered.
                                    if (isUserTriggered)
                                    {
                                        await maintenanceService.PullData(true);
                                    }
                                    else
                                    {
                                        await maintenanceService.PullData(false);
                                    }
                                    Logger.Info("Pulling data finished.");
                                }

                            }
                            catch (UnauthorizedAccessException ex)
                            {
                                throw ex;
                            }
                            catch (Exception ex)
                            {
                                Logger.Error($"Error pulling data. {ex.Message}");
                            }
                        }
                        catch (UnauthorizedAccessException er)
                        {
                            // An unauthorized push or pull fails the run and requests a
                            // reschedule. Clearing refreshRes also blocks the LastSyncDateTime
                            // update and the log upload below.
                            Logger.Info($"Unable to complete sync! Unauthorized access exception during push or pull process. Message: {er.Message}");
                            rescheduleSync = true;
                            refreshRes = false;
                            res = false;
                        }
                        catch (Exception er)
                        {
                            Logger.Error(er.ToString());
                        }

                        // LastSyncDateTime is stored only when the token refresh succeeded and
                        // push and pull were not unauthorized. Other push or pull errors were
                        // already logged and do not block the timestamp.
                        if (refreshRes)
                        {
                            Logger.Info("Full sync finished.");
                            settingsService.AddOrUpdate(nameof(IDataService.LastSyncDateTime), TimeHelper.Now);
                        }
                    }

                    Logger.Info("Scheduling notifications...");

                    try
                    {
                        // Runs whether or not the API was reachable, so notifications are rebuilt
                        // from local data even offline. A failure is only logged.
                        maintenanceService?.ScheduleNotificationsFromBackground(notificationService);
                    }
                    catch(Exception ex)
                    {
                        Logger.Error($"Issue encountered while scheduling Notifications, flagging for later schedule:{ex.ToString()}");
                    }
                    
                    // Logs are uploaded only when the API answered and the token refresh returned
                    // true.
                    if (!apiReachable || !refreshRes)
                    {
                        Logger.Warn("Not connected or unauthorized, skipped pushing logs. " +
                                         $"Is connected? {deviceInfoService.IsConnected}, Api Reachable? {apiReachable} Is Authorized? {refreshRes}");
                    }
                    else
                    {
                        try
                        {
                            Logger.Info("Pushing logs...");
                            await maintenanceService.PushLogs();
                            Logger.Info("Pushing logs finished.");
                        }
                        catch (Exception ex)
                        {
                            Logger.Error($"Error pushing logs. {ex.Message}");
                        }
                    }

                    // When this task was the one that started the timer service, time to stop it as we're done.
                    if (!isRunning)
                    {
                        timeService.Stop();
                    }
                }
                catch (UnauthorizedAccessException er)
                {
                    rescheduleSync = true;
                    Logger.Error($"Error unable to complete sync. Unauthorized!!! {er.ToString()}");
                    res = false;
                    if (!isRunning)
                        timeService.Stop();
                }
                catch (Exception er)
                {
                    Logger.Error(er.ToString());
                    res = false;
                    if (!isRunning)
                        timeService.Stop();
                }

                try
                {
                    // Returning from inside this try still runs the outer finally, so the
                    // completion event, the flag reset and the semaphore release happen on
                    // sign-out too.
                    if (signOut)
                    {
                        //Completely sign the user out
                        maintenanceService.CancelPendingActivities();
                        settingsService.ResetTokens();

                        ((App)global::Xamarin.Forms.Application.Current).DispatchAuthenticationChanged(false, false);
                        return false;
                    }

                    // The delay grows with each failure: 0 earlier failures gives now + 5 minutes,
                    // 1 gives 10, and 2 gives 15. Once syncFailures reaches 3, no further sync is
                    // scheduled until a successful run resets the count.
                    if (rescheduleSync && syncFailures < 3)
                    {
                        forceRefresh = true;
                        DateTime dueDateTime = DateTime.Now;
                        dueDateTime = dueDateTime.AddMinutes(5 * (syncFailures + 1));
                        notificationService.ScheduleSync(dueDateTime);
                        Logger.Info($"********************** The previous sync failed. Rescheduling sync for: {dueDateTime}, sync failures: {syncFailures + 1}");
                        syncFailures++; 
                    }
                    // Only a successful run clears the failure count. A run that fails for other
                    // reasons leaves the count as it is without rescheduling.
                    if (res)
                    {
                        syncFailures = 0;
                    }

                }
                catch (Exception ex)
                {
                    Logger.Error(ex.ToString());
                }
                

            }
            finally
            {
                try
                {
                    // Listeners receive the completion event only when the app was running at the
                    // start. The dispatch runs on the main thread, and its errors are logged so
                    // that the semaphore below is still released.
                    if (isRunning)
                    {
                        App.RunOnMainThread(() =>
                        {
                            ((App)global::Xamarin.Forms.Application.Current).DispatchSynchronizationCompleted();
                        });
                    }
                        

                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message);
                }

                // The flag is cleared and the semaphore released on every path out of the locked
                // section, including the early sign-out return.
                IsFullSyncRunning = false;
                _semaphoreSlim.Release();
            }

            return res;
        }


        /// <summary>
        /// Same locking, dependency setup and reachability loop as Sync, but it only refreshes
        /// tokens and reloads customer info. It never purges, pushes, schedules notifications or
        /// reschedules itself. It returns false on lock, on any failure or on sign-out, and true
        /// when the API is unreachable.
        /// </summary>
        public async Task<bool> SyncCustomerInfoOnly(CancellationToken cancellationToken)
        {
            var res = true;

            if (IsSyncLocked || IsSyncCustomerInfoRunning)
            {
                Logger.Info($"Unable to perform sync. Sync is locked by another process. Sync Locked: {IsSyncLocked}, Is Sync Running: {IsSyncCustomerInfoRunning}");
                return false;
            }

            // Set before the semaphore wait, so a duplicate call on this instance is rejected
            // while the first one is still queued.
            IsSyncCustomerInfoRunning = true;
            var isRunning = _isAppRunning;


            bool signOut = false;
            await _semaphoreSlim.WaitAsync();

            try
            {
                SetupDependencies();

                var apiReachable = false;

                // Same retry as the full sync: three checks with a 5-second pause after each
                // failure, about 15 seconds in the worst case.
                for (int i = 0; i < 3; i++)
                {
                    apiReachable = await deviceInfoService.IsApiReachable();

                    if (apiReachable) 
                        break;

                    Logger.Info("Api is not Reachable. Waiting 5 seconds and trying again...");
                    try
                    {
                        await Task.Delay(5000);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex.Message);
                    }

                }

                if (apiReachable)
                    Logger.Info("API is reachable.");
                else
                    Logger.Warn("API is NOT reachable.");


                try
                {
                   

                    // An unreachable API does no work here and leaves res true.
                    if(!apiReachable)
                    {
                        
                        Logger.Info($"Connection Failure: (OS) Connection Verified? {deviceInfoService.IsConnected}, Api Reachable? {deviceInfoService.IsApiReachable()}");
                        Logger.Warn("Not connected, skipped customer info sync.");
                    
                    }

                    else
                    {
                        Logger.Info("Customer info sync started.");
                        try
                        {
                            var isAlreadySyncing = false;
                            // Instead of a loading dialog, the start is announced through
                            // DispatchSynchronizationStarted on the main thread, but only when no
                            // other sync is flagged as running.
                            if (isRunning)
                            {
                                isAlreadySyncing = ((App)global::Xamarin.Forms.Application.Current).IsSyncing;

                                if (isAlreadySyncing == false)
                                {
                                    App.RunOnMainThread(() =>
                                    {
                                        ((App)global::Xamarin.Forms.Application.Current).DispatchSynchronizationStarted();
                                    });
                                }
                            }

                            //Make sure the tokens are still legit before pushing/pulling data
                            Logger.Info("Customer info sync started. Refresh Token if necessary.");
                            try
                            {
                                // A false refresh result becomes an exception. It is rethrown by
                                // the catch below to the outer catch, which sets res to false
                                // without signing out or rescheduling.
                                var refreshRes = await dataService.RefreshTokens(forceRefresh, true).ConfigureAwait(false);
                                {
                                    Logger.Info($"Token Refresh Result: {refreshRes}");
                                    if (refreshRes == false)
                                        throw new Exception("Unable to refresh token during sync.");
                                }
                            }
                            catch (UnauthorizedAccessException ex)
                            {
                                // This exception is caught by the inner unauthorized handler
                                // further down, not the outer one. The run therefore logs
                                // completion, sets res to false and then reaches the sign-out
                                // branch.
                                signOut = true;
                                throw ex;
                                
                            }
                            catch (Exception ex)
                            {
                                throw ex;
                            }
                            finally
                            {
                                forceRefresh = false;
                            }

                            Logger.Info("Pulling data...");
                            if (isAlreadySyncing)
                            {
                                Logger.Info($"Syncing already in progress by another area of the app. Skipping pulling data...");
                            }
                            else
                            {

                                // Skipped when another sync is flagged as running. It reloads
                                // customer info with false as its argument.
                                await customerInfoService.RefreshCustomerInfo(false);
                                Logger.Info("Pulling data finished.");

                            }

                        }
                        catch (UnauthorizedAccessException er)
                        {
                            Logger.Error("Error unable to complete sync. Unauthorized!!! " + er.ToString());
                            res = false;
                        }
                        catch (Exception ex)
                        {
                            Logger.Error($"Error pulling data. {ex.Message}");
                            throw ex;
                        }

                        Logger.Info("Customer info sync finished.");
                    }


                    // When this task was the one that started the timer service, time to stop it as we're done.
                    if (!isRunning)
                    {
                        timeService.Stop();
                    }
                }
                catch (UnauthorizedAccessException er)
                {
                    Logger.Error("Error unable to complete sync. Unauthorized!!! " + er.ToString());
                    res = false;
                    if (!isRunning)
                        timeService.Stop();
                }
                catch (Exception er)
                {
                    Logger.Error(er.ToString());
                    res = false;
                    if (!isRunning)
                        timeService.Stop();
                }


                try
                {
                    // Same sign-out as the full sync. Returning here still runs the finally block
                    // that releases the semaphore.
                    if (signOut)
                    {
                        //Completely sign the user out
                        maintenanceService.CancelPendingActivities();
                        settingsService.ResetTokens();

                        ((App)global::Xamarin.Forms.Application.Current).DispatchAuthenticationChanged(false, false);
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.ToString());
                }

            }
            finally
            {
                try
                {
                    if (isRunning)
                    {

                        App.RunOnMainThread(() =>
                        {
                            ((App)global::Xamarin.Forms.Application.Current).DispatchSynchronizationCompleted();
                        });
                    }

                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message);
                }

                // Unlike Sync, the semaphore is released before the running flag is cleared.
                // Another instance may therefore start while this flag is still briefly true.
                _semaphoreSlim.Release();
                IsSyncCustomerInfoRunning = false;
            }

            return res;
        }

        /// <summary>
        /// Constructs a complete service graph directly, without the container, in the same wiring
        /// order as the not-running branch of SetupDependencies. The services that take
        /// notifications receive whatever notificationService holds when this runs.
        /// </summary>
        private void RefreshDependencies()
        {
            settingsService = new SettingsService();
            deviceInfoService = new DeviceInfoService(settingsService);

            var database = new SqliteRensaZaDatabase();
            var fileSystemService = new FileSystemService(PCLStorage.FileSystem.Current);
            var dataCache = new ApiDataCache(fileSystemService);
            dataService = new ApiDataService(new ApiClient(), deviceInfoService, fileSystemService, dataCache, settingsService, database);
            var timeService = new AndroidSystemTimeService();

            this.timeService = new TimeService(timeService, settingsService);
            this.customerInfoService = new CustomerInfoService(database, dataService, settingsService, this.timeService);
            var localizationService = new LocalizationService(database, settingsService);

            dialogService = new DialogService(new ColorPicker());

            checklistService = new ChecklistService(dataService, database, fileSystemService, notificationService, this.timeService, localizationService, settingsService, dialogService);
            var timedLogService = new TimedLogService(dataService, database, this.timeService, notificationService, settingsService);
            var assessmentService = new AssessmentService(dataService, database, fileSystemService, notificationService, this.timeService, localizationService, settingsService);
            customerTaskResponseService = new CustomerTaskResponseService(dataService, database, this.timeService, notificationService, settingsService, fileSystemService);
            customerMessageService = new MessageService(dataService, database, this.timeService, settingsService);

            maintenanceService = new MaintenanceService(dataCache, dataService, checklistService, database,
                notificationService, customerInfoService, localizationService, deviceInfoService, fileSystemService, timedLogService,
                this.timeService, settingsService, assessmentService, customerTaskResponseService, customerMessageService, dialogService);
        }
        #region Private methods

        /// <summary>
        /// Called under the semaphore at the start of each sync, so every run uses either the live
        /// app services or a new graph rather than objects kept from an earlier run.
        /// </summary>
        private void SetupDependencies()
        {
            Logger.Info("Setting up dependencies for background service...");

            if (this._isAppRunning)
            {
                Logger.Info("App is running - resolving dependencies from app's dependency container...");
                // Settings is read from a dedicated ServiceLocator property, while the other
                // services are resolved by interface.
                settingsService = ServiceLocator.Current.Settings;
                deviceInfoService = ServiceLocator.Current.Resolve<IDeviceInfoService>();
                maintenanceService = ServiceLocator.Current.Resolve<IMaintenanceService>();
                checklistService = ServiceLocator.Current.Resolve<IChecklistService>();
                customerInfoService = ServiceLocator.Current.Resolve<ICustomerInfoService>();
                timeService = ServiceLocator.Current.Resolve<ITimeService>();
                dataService = ServiceLocator.Current.Resolve<IApiDataService>();
                dialogService = ServiceLocator.Current.Resolve<IDialogService>();
                notificationService = ServiceLocator.Current.Resolve<INotificationService>();
                customerTaskResponseService = ServiceLocator.Current.Resolve<ICustomerTaskResponseService>();
                customerMessageService = ServiceLocator.Current.Resolve<IMessageService>();
                maintenanceService?.DisplayServiceStatus();
            }
            else
            {
                // Background path with no Application: every service is built fresh around one
                // SqliteRensaZaDatabase, one file system service and one cache, so they all share
                // the same storage objects.
                Logger.Info("App is NOT running - instantiating new dependencies...");
                settingsService = new SettingsService();
                deviceInfoService = new DeviceInfoService(this.settingsService);

                var database = new SqliteRensaZaDatabase();
                var fileSystemService = new FileSystemService(PCLStorage.FileSystem.Current);
                var dataCache = new ApiDataCache(fileSystemService);
                dataService = new ApiDataService(new ApiClient(), deviceInfoService, fileSystemService, dataCache, settingsService, database);
                var timeService = new AndroidSystemTimeService();

                this.timeService = new TimeService(timeService, settingsService);
                this.customerInfoService = new CustomerInfoService(database, dataService, settingsService, this.timeService);
                var localizationService = new LocalizationService(database, settingsService);
                var colorPicker = new ColorPicker();
                dialogService = new DialogService(colorPicker);

                checklistService = new ChecklistService(dataService, database, fileSystemService, notificationService, this.timeService, localizationService, settingsService, dialogService);
                var timedLogService = new TimedLogService(dataService, database, this.timeService, notificationService, settingsService);
                var assessmentService = new AssessmentService(dataService, database, fileSystemService, notificationService, this.timeService, localizationService, settingsService);
                customerTaskResponseService = new CustomerTaskResponseService(dataService, database, this.timeService, notificationService, settingsService, fileSystemService);
                customerMessageService = new MessageService(dataService, database, this.timeService, settingsService);

                maintenanceService = new MaintenanceService(dataCache, dataService, checklistService, database,
                    notificationService, customerInfoService, localizationService, deviceInfoService, fileSystemService, timedLogService,
                    this.timeService, settingsService, assessmentService, customerTaskResponseService, customerMessageService, dialogService);

                var pushNotificationRegistrationService = new PushNotificationRegistrationService();
                var pushNotificationMessageService = new PushNotificationMessageService();

                // Logs the status of the newly built maintenance service, matching the running-app
                // branch.
                maintenanceService?.DisplayServiceStatus();
            }
        }

        #endregion
    }

}
