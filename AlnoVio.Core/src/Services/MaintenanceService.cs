/*
 * Runs the app's background data work: pulling definitions and account data from the server,
 * pushing local results and logs back, purging old local data, clearing an account, and scheduling
 * the local alerts and the daily full sync. Every pull and push method checks IsAuthenticated
 * first and returns quietly when it fails. PullData is the longest path: it fetches definitions,
 * builds local checklists, refreshes customer data, schedules resends and an optional database
 * backup, then pulls task and message definitions. ScheduleSync and CancelPendingActivities share
 * _scheduledSyncTime, so a new schedule can first cancel the one it replaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Data;
using AlnoVio.Core.Helpers;
using AlnoVio.Core.Models;
using AlnoVio.Core.Resources;
using AlnoVio.Core.Services.Responses;
using AlnoVio.Core.Utility;
using AlnoVio.Logging;
using Logger = AlnoVio.Logging.Logger;

namespace AlnoVio.Core.Services
{
    public class MaintenanceService : IMaintenanceService
    {
        #region Constructors

        /// <summary>
        /// Age in days passed to PurgeOldChecklists by PurgeData.
        /// </summary>
        private const int PurgeListThresholdDays = 14;
        /// <summary>
        /// Used twice: the row count Logger.Purge keeps in the local log store, and the batch size
        /// PushLogs uploads.
        /// </summary>
        private const int MaxLogThresholdCount = 5000;

        private readonly IApiDataCache _apiDataCache;
        private readonly IApiDataService _apiDataService;
        private readonly IChecklistService _checklistService;
        private readonly IRensaZaDatabase _db;
        /// <summary>
        /// Not readonly because the two FromBackground methods replace it, and the replacement is
        /// used by every later scheduling and cancel call.
        /// </summary>
        private INotificationService _notificationService;
        private readonly ICustomerInfoService _customerInfoService;
        private readonly ILocalizationService _localizationService;
        private readonly IDeviceInfoService _deviceInfoService;
        private readonly IFileSystemService _fileSystemService;
        private readonly ITimedLogService _timedLogService;
        private readonly ITimeService _timeService;
        private readonly ISettingsService _settingsService;
        private readonly TimeSpan _defaultSyncTime = TimeSpan.FromHours(4);
        private readonly IAssessmentService _assessmentService;
        private readonly ICustomerTaskResponseService _customerTaskResponseService;
        private readonly IMessageService _customerMessageService;
        private readonly IDialogService _dialogService;

        /// <summary>
        /// Time of the full sync most recently scheduled, kept so ScheduleSync and
        /// CancelPendingActivities can cancel that sync, and its log push one hour earlier, before
        /// scheduling a new one.
        /// </summary>
        private DateTime _scheduledSyncTime;
        /// <summary>
        /// Guard that stops a second PullData from overlapping one still running; it must be reset
        /// on every exit path of the pull, including failures.
        /// </summary>
        private bool PullingData;

        public MaintenanceService(
            IApiDataCache apiDataCache,
            IApiDataService apiDataService,
            IChecklistService checklistService,
            IRensaZaDatabase rensaZaDatabase,
            INotificationService notificationService,
            ICustomerInfoService customerInfoService,
            ILocalizationService localizationService,
            IDeviceInfoService deviceInfoService,
            IFileSystemService fileSystemService,
            ITimedLogService timedLogService,
            ITimeService timeService,
            ISettingsService settingsService,
            IAssessmentService assessmentService,
            ICustomerTaskResponseService customerTaskResponseService,
            IMessageService customerMessageService,
            IDialogService dialogService)
        {
            _db = rensaZaDatabase;
            _apiDataCache = apiDataCache;
            _apiDataService = apiDataService;
            _checklistService = checklistService;
            _localizationService = localizationService;
            _customerInfoService = customerInfoService;
            _notificationService = notificationService;
            _deviceInfoService = deviceInfoService;
            _fileSystemService = fileSystemService;
            _timedLogService = timedLogService;
            _timeService = timeService;
            _settingsService = settingsService;
            _assessmentService = assessmentService;
            _customerTaskResponseService = customerTaskResponseService;
            _customerMessageService = customerMessageService;
            _dialogService = dialogService;

            // Set Up the Initial Scheduled Sync Time for the Notification Service
            var syncTime = _settingsService.FullSyncTime ?? _defaultSyncTime;
            // Gives _scheduledSyncTime a starting value before any schedule exists. With no
            // FullSyncTime setting the default of four hours gives 04:00 today, so the first
            // ScheduleSync cancels a sync at 04:00 today and a log push at 03:00.
            _scheduledSyncTime = TimeHelper.Now.Date + syncTime;
        }

        #endregion

        #region Public Methods

        [Flags]
        public enum PullDataResults
        {
            Definitions = 0,
            CurrentCheckLists = 1,
            TimedLogDefinitions = 2,
            CustomerInfo = 3,
            ImagePack = 4
        }

        public Task PullAssessmentData(bool force = false)
        {
            // Read before the background task starts; the user's assessment access is checked only
            // after authentication passes.
            var assessmentUser = _settingsService.GetBool("IsAssessmentUser", false);
            return Task.Run(async () =>
                {
                    if (!IsAuthenticated()) {
                        return;
                    }

                    if (!assessmentUser) {
                        Logger.Info("Pulling Assessment Data - Current User Configuration does not include Assessment Access...");
                        return;
                    }

                    LogNetworkName();

                    // Definitions are pulled before creation so CreateAssessments can work from
                    // the latest set; a failure here is logged and rethrown, so the returned task
                    // faults and no assessments are created.
                    try {
                        await _assessmentService.PullAssessments(false);
                    } catch (Exception e) {
                        Logger.Error("Error pulling assessment definitions. " + e.Message);
                        throw e;
                    }

                    try {
                        // Uses the time service's network time, not the device clock, as the
                        // creation time.
                        _assessmentService.CreateAssessments(_timeService.NetworkTime);
                    }
                    catch (Exception e) {
                        Logger.Error("Error creating assessments. " + e.Message);
                        throw e;
                    }
                }
            );
        }

        public Task PullData(bool force = false)
        {
            // When a pull is already running this returns a completed task at once, so the caller
            // gets no error and no second pull starts.
            if (PullingData) {
                Logger.Warn("Already Pulling Data! Skipping...");
                return Task.FromResult<string>(null);
            }
            PullingData = true;

            return Task.Run(async () =>
                {
                    // The guard flag has to be cleared here too, or every later PullData would be
                    // skipped as already running.
                    if (!IsAuthenticated())
                    {
                        PullingData = false;
                        return;
                    }

                    LogNetworkName();

                    Logger.Info($"{nameof(MaintenanceService)}::{nameof(PullData)}({force}) Start");

                    try
                    {
                        // Retrieve latest checklist and image pack definitions
                        await _checklistService.PullChecklistDefinitions();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Error pulling checklist definitions. " + ex.Message);
                        PullingData = false;
                        throw ex;
                    }

                    try
                    {
                        // Runs after the definitions pull so that checklists are built from the
                        // definitions just fetched.
                        _checklistService.CreateChecklists(force: false);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Error creating checklists. " + ex.Message);
                        PullingData = false;
                        throw ex;
                    }

                    

                    // May want to add new Service to be sure this UI call is on Main thread?
                    _dialogService.ShowLoading(AppResources.Syncing);

                    try
                    {
                        // get timedlog definitions
                        await _timedLogService.PullTimedLogDefinitions();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Error pulling timed log definitions. " + ex.Message);
                        PullingData = false;
                        throw ex;
                    }

                    try
                    {
                        // Extended behavior of v3 - pull customer info data
                        await _customerInfoService.RefreshCustomerInfo(force);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Error refreshing customer info. " + ex.Message);
                        PullingData = false;
                        throw ex;
                    }

                    try
                    {
                        // Extended behavior of v3 - refresh image pack
                        BackgroundRefreshImagePack();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Error refreshing image pack. " + ex.Message);
                        PullingData = false;
                        throw ex;
                    }
                    // From here on every step is non-fatal: its errors are logged and the pull
                    // continues.
                    try
                    {
                        // Blocks on the resend check's task through Result; a null task or a null
                        // result skips resend scheduling.
                        var scheduledItems = _apiDataService.CheckResendSchedule()?.Result;
                        if (scheduledItems != null)
                        {
                            _checklistService.ScheduleResends(scheduledItems);
                            _timedLogService.ScheduleResends(scheduledItems);
                            // A backup of both databases is taken only when the resend schedule
                            // holds both a "start" and an "end" key.
                            if (scheduledItems?.ContainsKey("start") == true &&
                                scheduledItems?.ContainsKey("end") == true)
                            {
                                await Backup();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Info("Something went wrong while scheduling resends: " + ex.Message);
                    }

                    try
                    {
                        // Pull Instructional Tasks

                        TaskCompletedCallback taskCompleted = TaskDefinitionsCompleted;
                        // Local task responses are pushed before definitions are pulled; if the
                        // push reports failure the pull is skipped and nothing else happens.
                        if (await _customerTaskResponseService.PushEntries()) {
                            // Not awaited; completion is reported through the
                            // TaskDefinitionsCompleted callback.
                            _customerTaskResponseService.PullTaskDefinitions(taskCompleted);
                        } else {
                            Logger.Error("Unable to Pull Task Definitions when PushEntries() failed.");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Info("Something went wrong while pulling Tasks: " + ex.Message);
                    }

                    try
                    {
                        // Pull Client Messages

                        TaskCompletedCallback messageDefinitionsCompleted = MessageDefinitionsCompleted;
                        // Same push-then-pull order as the task step, this time for client
                        // messages, reported through MessageDefinitionsCompleted.
                        if (await _customerMessageService.PushEntries())
                        {
                            _customerMessageService.PullMessageDefinitions(messageDefinitionsCompleted);
                        }
                        else
                        {
                            Logger.Error("Unable to Pull Task Definitions when PushEntries() failed.");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Info("Something went wrong while pulling Tasks: " + ex.Message);
                    }

                    try
                    {
                        // Clear Now Expired Sensor Alerts
                        _customerMessageService.ClearExpiredSensorAlerts();
                    }
                    catch (Exception ex)
                    {
                        Logger.Info("Something went wrong while cleaning up expired sensor alerts: " + ex.Message);
                    }


                    // Reached only when all fatal steps succeed; the flag is cleared before the
                    // end is logged.
                    PullingData = false;
                    Logger.Info($"{nameof(MaintenanceService)}::{nameof(PullData)}({force}) End");
                }
            );
        }

        /// <summary>
        /// Uploads the main and logging databases to a URL built from a route, a bucket name, the
        /// account name and the unique device id. Each upload's outcome is stored in its own
        /// setting, true meaning a retry is still needed, and any exception is logged rather than
        /// rethrown.
        /// </summary>
        private async Task Backup()
        {
            Logger.Info("Resend Triggered Backup");
            try
            {
                _settingsService.GetAccountSettings(_deviceInfoService.Platform);
                var keyMapping = _settingsService.GetS3Credentials();
                var accountName = _settingsService.GetString("AccountName", string.Empty) ??
                                  _settingsService.GetAccountSettings(_deviceInfoService.Platform)?.AccountName;
                string buckName = null;

                if (keyMapping != null)
                {
                    // Derives the bucket from the first path segment of the responses path. For
                    // example "abc.s3.amazonaws.com/responses" becomes "abc/responses" after the
                    // host suffix is removed and then "abc" after the split.
                    var respPath = keyMapping.ResponsesPath?.Replace(".s3.amazonaws.com", "");
                    if (!string.IsNullOrEmpty(respPath))
                    {
                        buckName = respPath.Split('/')[0];
                    }
                }

                if (string.IsNullOrEmpty(buckName))
                {
                    // Fallback bucket used when there are no credentials or the responses path is
                    // empty.
                    buckName = "V2Backup";
                }

                var url = $"https://backup.example/{ApiV3Routes.ImageUpload}{buckName}"+
                          $"/database/{accountName}/{_deviceInfoService.UniqueDeviceId}";

                // The two uploads are independent: a failed primary upload still lets the log
                // database upload run.
                if (!await _apiDataService.UploadDatabase(url))
                {
                    Logger.Info("Primary DB upload failed, scheduling a retry...");
                    _settingsService.AddOrUpdate("PrimaryDBNeedsUpload", true);
                }
                else
                {
                    Logger.Info("Primary DB upload successful");
                    _settingsService.AddOrUpdate("PrimaryDBNeedsUpload", false);
                }

                if (!await _apiDataService.UploadLoggingDatabase(url))
                {
                    Logger.Info("Log DB upload failed, scheduling a retry...");
                    _settingsService.AddOrUpdate("LogDBNeedsUpload", true);
                }
                else
                {
                    Logger.Info("Log DB upload successful");
                    _settingsService.AddOrUpdate("LogDBNeedsUpload", false);
                }
            }
            catch (Exception e)
            {
                Logger.Info($"Database Backup Encountered an Issue: {e}");
            }
        }

        /// <summary>
        /// Callback given to PullTaskDefinitions; it only logs the result it receives.
        /// </summary>
        private void TaskDefinitionsCompleted(bool taskResult) {
            Logger.Info($"{nameof(ICustomerTaskResponseService.PullTaskDefinitions)} have completed. Result: {taskResult}");
        }

        /// <summary>
        /// Callback given to PullMessageDefinitions; it only logs the result it receives.
        /// </summary>
        private void MessageDefinitionsCompleted(bool taskResult) {
            Logger.Info($"PullClientMessageDefinitions have completed. Result: {taskResult}");
        }

        /// <summary>
        /// Starts the image pack refresh and returns without waiting. The continuation logs success
        /// when the task ran to completion, the exception message when it faulted, and otherwise
        /// the task status, such as Canceled.
        /// </summary>
        private void BackgroundRefreshImagePack() {
            _checklistService.RefreshImagePack()
                .ContinueWith((Task<bool> t) => {
                    if (TaskStatus.RanToCompletion == t.Status) {
                        Logger.Info($"Call to {nameof(IChecklistService.RefreshImagePack)}() completed successfully.");
                    } else {
                        if (t.Exception != null) {
                            Logger.Error($"Call to {nameof(IChecklistService.RefreshImagePack)}() failed: {t.Exception.Message}");
                        } else {
                            Logger.Error($"Call to {nameof(IChecklistService.RefreshImagePack)}() failed: {t.Status}");
                        }
                    }
                });
        }

        public async Task PurgeData()
        {
            // Runs before the authentication check, so the local log store is trimmed even for a
            // signed-out user.
            Logger.Purge(MaxLogThresholdCount);

            if (!IsAuthenticated())
            {
                Logger.Info("User is not authenticated, skipping purge");
                return;
            }
            
            // Checklists are purged before timed log tasks, and the temp folder is emptied last;
            // exceptions from any step propagate to the caller.
            _checklistService.PurgeOldChecklists(PurgeListThresholdDays);

            _timedLogService.PurgeOldTimedLogTasks();

            await _fileSystemService.ClearFolder(await _fileSystemService.GetTempDataFolder());
        }

        /// <summary>
        /// Sends device diagnostics, then media for checklists and assessments, then timed logs,
        /// then checklist items, each awaited in turn. No step catches errors, so one failure stops
        /// the remaining steps and reaches the caller.
        /// </summary>
        public async Task PushData()
        {
            Logger.Info($"Pushing data to the server");

            if (!IsAuthenticated())
            {
                Logger.Info("User is not authenticated, skipping push");
                return;
            }

            LogNetworkName();

            await _apiDataService.SaveDeviceDiagnostics(_deviceInfoService.GetDeviceDiagnostics());

            await _checklistService.UploadUnsynchronizedMedia();
            await _assessmentService.UploadUnsynchronizedMedia();
            await _timedLogService.PushUnsynchronizedTimedLogs();
            await _checklistService.PushChecklistItems();
        }

        /// <summary>
        /// Sends diagnostics, then the assessment items for the given organisation id (which may be
        /// null), then assessment media. Errors propagate to the caller.
        /// </summary>
        public async Task PushAssessmentData(string orgStringId = null) {
            Logger.Info($"Pushing assessment data to the server");

            if (!IsAuthenticated())
            {
                Logger.Info("User is not authenticated, skipping push");
                return;
            }

            LogNetworkName();

            await _apiDataService.SaveDeviceDiagnostics(_deviceInfoService.GetDeviceDiagnostics());

            await _assessmentService.PushAssessmentItems(orgStringId);
            await _assessmentService.UploadUnsynchronizedMedia();
        }

        public async Task PushChecklistDataAndLogs()
        {
            Logger.Info("Pushing checklist data to the server...");

            if (!IsAuthenticated()) {
                Logger.Info("User is not authenticated, skipping push");
                return;
            }

            LogNetworkName();

            // #92528 - like Android/iOS App: check for any previously scheduled resends and create background thread immediately
            var resendTask = Task.Run(async () => {
                try {
                    var scheduledItems = _apiDataService.CheckResendSchedule()?.Result;
                    if (scheduledItems != null) {
                        _checklistService.ScheduleResends(scheduledItems);
                        _timedLogService.ScheduleResends(scheduledItems);
                        if (scheduledItems?.ContainsKey("start") == true &&
                            scheduledItems?.ContainsKey("end") == true) {
                            await Backup();
                        }
                    }
                } catch (Exception ex) {
                    Logger.Info("Something went wrong while scheduling resends: " + ex.Message);
                }
            });
            
            // Media is uploaded before checklist items, and logs are pushed last through PushLogs.
            await _checklistService.UploadUnsynchronizedMedia();

            await _checklistService.PushChecklistItems();
            await PushLogs();
        }

        /// <summary>
        /// Upload logs in batches
        /// </summary>
        public async Task<bool> PushLogs()
        {
            // Holds only the outcome of the last batch tried, and stays false when the user is
            // unauthenticated or no batch was sent.
            bool success = false;

            if (!IsAuthenticated())
            {
                Logger.Info("User is not authenticated, skipping log push");
                return success;
            }

            Logger.Info($"Sending log data in batches of {MaxLogThresholdCount}");

            // Reads the oldest entries first and takes at most MaxLogThresholdCount of them, so
            // one call sends at most 5000 log rows; older rows are always the first to go.
            var recentLogs = SqliteLoggingDatabase.SharedInstance.LogEntries.GetAll()
                .OrderBy(e => e.TimeStamp)
                .Take(MaxLogThresholdCount).Partition(MaxLogThresholdCount);

            if (recentLogs != null)
            {
                Logger.Info($"Recent Logs Batch Count: {recentLogs?.Count()}");
            }

            var batches = recentLogs?.Select(b => b.ToList());

            // Send them in batches of MaxLogThresholdCount
            foreach (var batch in batches)
            {
                Logger.Info($"Attempting Log Batch of Size {batch.Count()}");

                try
                {
                    // Each batch is uploaded and awaited before the next one starts.
                    success = await _apiDataService.SaveDeviceLogs(batch);
                }
                catch (Exception ex) {
                    Logger.Error("Failed to upload logs, will try again later. Exception: "+ex.Message);
                    switch (ex) {
                        // An unauthorized response is rethrown so the caller can react to the
                        // expired login; any other exception is logged and ends the loop, leaving
                        // the entries stored for a later push.
                        case ApiException ae when ae.StatusCode == HttpStatusCode.Unauthorized:
                            throw;
                    }

                    break;
                }

                if (success)
                {
                    Logger.Info("Log Push Succeeded - deleting local entries...");
                    // Local rows are deleted by id only after their batch succeeds, so a failed
                    // upload never loses log data.
                    SqliteLoggingDatabase.SharedInstance.LogEntries.DeleteMultiple(batch.Select(e => e.Id));
                }
                else
                {
                    Logger.Error($"Failed to upload logs, will try again later.");
                }
            }

            Logger.Info($"Log Batching Completed");
            return success;
        }

        /// <summary>
        /// Wipes account data in a fixed order: the local database, then the time server setting
        /// and a time refresh, then account-specific settings, S3 credentials, the API data cache,
        /// and finally the device identifier.
        /// </summary>
        public async Task ClearAllAccountData()
        {

            Logger.Info("Clearing all data for the current account");

            _db.ClearAllData();

            // At this point no current settings are set so we come up with sensible
            // defaults.
            _settingsService.TimeServer = "pool.ntp.org";
            // Refreshes against the time server just set, since the account settings that would
            // name one are being removed.
            _timeService?.Refresh();

            // We only want to clear account specific keys.  Don't clear device specific
            // settings keys, since they aren't linked with a specific account.
            foreach (var key in SettingsKeys.AccountSpecificKeys)
            {
                // Only keys listed as account-specific are removed; device-wide settings survive
                // the reset.
                _settingsService.Remove(key);
            }
            
            _settingsService.RemoveS3Credentials();

            await _apiDataCache.Clear();

            // Reset the device ID so we don't get tons of duplicatge entries in the Assets list
            _deviceInfoService.ResetIdentifier(null);

            Logger.Info("Account data cleared");
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Logs the current network name, or "n/a" when none is known, and the Wi-Fi RSSI and its
        /// percentage only when the connection is Wi-Fi. A null device info service or null
        /// diagnostics logs "n/a" and nothing else.
        /// </summary>
        private void LogNetworkName()
        {
            var diagnostics = _deviceInfoService?.GetDeviceDiagnostics();
            var networkName = diagnostics?.NetworkName;
            var rssi = diagnostics?.ConnectionRssi;
            var percentage = diagnostics?.ConnectionRssiAsPercentage;
            if (!string.IsNullOrEmpty(networkName))
            {
                Logger.Info(string.Format(AppResources.NetworkNameFormat, networkName));
            }
            else
            {
                Logger.Info(string.Format(AppResources.NetworkNameFormat, "n/a"));
            }
            
            if (diagnostics?.IsConnectionWifi == true)
            {
                Logger.Info($"Wifi signal strength: RSSI {rssi} ({percentage}%)");
            }
        }
        #endregion

        /// <summary>
        /// Swaps in the given notification service before scheduling; the swap stays in place for
        /// all later calls on this instance.
        /// </summary>
        public void ScheduleNotificationsFromBackground(INotificationService notificationService, bool workerAtomic = false) {
            _notificationService = notificationService;
            Logger.Info($"Scheduling Notifications from Background: Notification service active? => [{_notificationService != null}]");
            ScheduleNotifications(workerAtomic);
        }

        public void ScheduleNotifications(bool workerAtomic = false) {

            try {
                // Collects the schedulable checklists and pending timed log tasks. The helper
                // always returns a list, empty on failure, so the loop below never receives null.
                var schedulables = GetChecklistsAsSchedulables();
                Logger.Info($"{schedulables?.Count} schedules found to schedule");

                DisplayServiceStatus();

                int scheduleCount = 0;

                foreach (var schedulable in schedulables) {
                    if (schedulable.IsSchedulable) {
                        // Does nothing if there is no notification service, though the item is
                        // still counted in scheduleCount.
                        _notificationService?.Schedule(schedulable);
                        scheduleCount++;
                    } else {

                        try {
                            // Items that cannot be scheduled are cast to Checklist only to log
                            // why; a timed log task here makes the cast throw, which the inner
                            // catch logs without stopping the loop.
                            var checklist = (Checklist) schedulable;
                            var canNotify = checklist?.Interval?.CanNotify;
                            var alertTime = checklist?.Interval?.AlertTime?.ToString() ?? "None found";
                            Logger.Warn($"List {checklist?.Name} not schedulable: Alert Configured: {canNotify} | Valid Alert Time: {alertTime}");

                        } catch (Exception cle) {
                            Logger.Warn($"List not schedulable: Interval status non-accessible... => {cle}");
                        }
                    }
                }


                Logger.Info($"{scheduleCount} valid alerts found and successfully scheduled");
            } catch(Exception me) {
                Logger.Info($"[Maintenance Service] Issue encountered while scheduling notifications: {me}");
            }
        }

        /// <summary>
        /// Overload that schedules with workerAtomic set to false.
        /// </summary>
        public void ScheduleNotifications()
        {
            ScheduleNotifications(false);
        }

        /// <summary>
        /// Cancels the sync and log push recorded at the previous schedule, then schedules the next
        /// sync and a log push one hour before it. For example, at 10:00 with a sync time of 04:00,
        /// today's 04:00 has passed, so the sync moves to 04:00 tomorrow, 64800 seconds away, and
        /// the log push is set for 03:00 tomorrow. Errors are logged, not thrown.
        /// </summary>
        public void ScheduleSync() {
            try {
                var syncTime = _settingsService?.FullSyncTime;

                _notificationService.CancelSync(_scheduledSyncTime);
                // Matches the one-hour offset used when the log push was scheduled, so the right
                // pending log push is cancelled.
                var scheduledLogTime = _scheduledSyncTime.AddHours(-1);
                _notificationService.CancelLogPush(scheduledLogTime);

                Logger.Info($"Schedule Full Sync Called for: {syncTime}");
                var tSyncTime = syncTime ?? _defaultSyncTime;

                // If it's past our preferred Sync time, trigger the next day
                var syncDateTime = TimeHelper.Now.Date + tSyncTime;
                // A sync time later today is kept; one already past moves to the same time
                // tomorrow.
                if (syncDateTime < TimeHelper.Now) {
                    syncDateTime = syncDateTime.AddDays(1);
                }

                var secondsUntilExecution = (int) (syncDateTime - TimeHelper.Now).TotalSeconds;

                var logPushDateTime = syncDateTime - TimeSpan.FromHours(1);

                Logger.Info("SyncTime: " + tSyncTime
                            + " - DefaultSyncTime: " + _defaultSyncTime
                            + " - TimeHelper Now: " + TimeHelper.Now
                            + " - SyncDateTime: " + syncDateTime
                            + " - SecondsUntilExecution: " + secondsUntilExecution
                            + " - scheduledLogTime: " + scheduledLogTime
                            + " - logPushDateTime: " + logPushDateTime);

                _notificationService.ScheduleLogPush(logPushDateTime);

                // Recorded before the sync is scheduled so the next ScheduleSync or
                // CancelPendingActivities cancels this one.
                _scheduledSyncTime = syncDateTime;
                _notificationService.ScheduleSync(_scheduledSyncTime);

            } catch(Exception se) {
                Logger.Info($"Issue encountered while ScheduleSync(): {se}");
            }
        }


        /// <summary>
        /// Swaps in the given notification service, as ScheduleNotificationsFromBackground does,
        /// then cancels alerts through it.
        /// </summary>
        public void CancelNotificationsFromBackground(INotificationService notificationService) {
            _notificationService = notificationService;
            Logger.Info($"Canceling Notifications from Background: Notification service active? => [{_notificationService != null}]");
            CancelNotifications();
        }

        /// <summary>
        /// Cancels only items that report themselves as schedulable, the same test
        /// ScheduleNotifications uses to schedule them. This method catches nothing, so errors
        /// reach the caller.
        /// </summary>
        public void CancelNotifications() {

            var schedulables = GetChecklistsAsSchedulables();
            Logger.Info($"Found {schedulables?.Count} potential Schedules to cancel");

            foreach (var schedulable in schedulables) {
                if (schedulable.IsSchedulable) {
                    _notificationService.Cancel(schedulable);
                }
            }
        }

        /// <summary>
        /// Builds the list of items that may carry alerts: checklists with a non-zero alert time
        /// that have not been started, plus every pending timed log task. For example, a started
        /// checklist with an 08:00 alert is skipped, and an unstarted one with a zero alert time is
        /// left out.
        /// </summary>
        private List<ISchedulable> GetChecklistsAsSchedulables() {

            var schedulables = new List<ISchedulable>();

            try {
                // Passes true to GetChecklists; the result may be null when there is no checklist
                // service, which is logged below.
                var checkLists = _checklistService?.GetChecklists(true);
                Logger.Info($"Checklist found as schedulable: {checkLists?.Count()}");

                if (checkLists != null) {
                    foreach (var schedulable in checkLists) {
                        if (schedulable.IsStarted && schedulable.Interval.AlertTime.HasValue && schedulable.Interval.AlertTime != TimeSpan.Zero) {
                            Logger.Info(schedulable?.Name + " has already been started, skipping alert schedule...");
                            continue;
                        }

                        if (schedulable.Interval.AlertTime.HasValue && schedulable.Interval.AlertTime != TimeSpan.Zero) {
                            schedulables.Add(schedulable);
                        }
                    }
                } else {
                    Logger.Info("[GetChecklistsAsSchedulables()] No checklists found!");
                }

                var timedLogs = _timedLogService.GetPendingTimedLogTasks();
                if (timedLogs != null) {
                    foreach (var t in timedLogs) {
                        schedulables.Add(t);
                    }
                } else {
                    Logger.Info("[GetChecklistsAsSchedulables()] No timedLogs found!");
                }

            } catch (Exception gcse) {
                // On an exception the items gathered so far are still returned, never null.
                Logger.Error($"[GetChecklistsAsSchedulables()]Issue Encountered while scheduling checklists and timedlogs: {gcse}");
            }
            return schedulables;
        }

        /// <summary>
        /// Used when switching accounts: cancels checklist and timed log alerts, then the recorded
        /// full sync. Any error is logged rather than thrown.
        /// </summary>
        public void CancelPendingActivities() {
            Logger.Info("Attempting to clear out any pending activites from old account...");
            try {
                CancelNotifications();
                _notificationService.CancelSync(_scheduledSyncTime);
            } catch(Exception ce) {
                Logger.Info("Error encountered while clearing old account activities: " + ce.Message);
            }
        }

        #region Helper Methods
        /// <summary>
        /// A user counts as authenticated when the stored tokens are valid, or else when the
        /// platform's account settings exist and are valid. Null account settings give false.
        /// </summary>
        private bool IsAuthenticated() {
            if(_settingsService == null || _deviceInfoService == null) {
                // Only logs the missing services; the check still goes on after the warning.
                Logger.Warn($"Cannot Check Authentication due to service resolution=> SettingsService: {_settingsService != null} - DeviceInfoService: {_deviceInfoService != null}");
            }

            var settings = _settingsService?.GetAccountSettings(_deviceInfoService?.Platform);
            return _settingsService.IsTokensValid() ? true : settings?.IsValid ?? false;
        }

        /// <summary>
        /// Logs whether the notification, device info and API data services are present;
        /// ScheduleNotifications calls it before scheduling.
        /// </summary>
        public void DisplayServiceStatus() {
            Logger.Info($"NotificationService: [{_notificationService != null}] - " +
                            $"DeviceInfoService: [{_deviceInfoService != null}] - " +
                            $"ApiDataService: [{_apiDataService != null}]");
        }

        #endregion
    }
}
