/*
 * Backs the utility screen, which offers a manual sync, a manual database backup and an
 * alarm-silencing setting. Both commands share IsSyncing as their busy flag and CanExecute
 * condition. The app's synchronization events also set that flag, so a sync started elsewhere
 * disables both buttons. Before a sync, Synchronize runs Backup first when an earlier upload left
 * a needs-upload flag set. Backup uploads the primary and logging databases and records success or
 * failure in those same flags, so the next manual sync retries any upload that failed.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using AlnoVio.Core;
using AlnoVio.Core.Services;
using AlnoVio.Logging;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Resources;
using AlnoVio.Core.Services.Responses;
using System.Net.Http;
using Autofac;
using AlnoVio.Core.Data;

namespace AlnoVio.Cross.ViewModels
{
    public class UtilityViewModel : BaseViewModel
    {
        private readonly ISettingsService _settingsService;
        private readonly IDeviceInfoService _deviceInfoService;
        private readonly IMaintenanceService _maintenanceService;
        private readonly INotificationService _notificationService;
        private readonly IApp _app;
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Resolved once in the constructor and used as a path segment of the backup upload
        /// address.
        /// </summary>
        public string AccountName;
        private bool _silenceAlarms;
        private bool _isSyncing;

        /// <summary>
        /// Each set persists the value immediately, including the constructor's initial assignment,
        /// which writes back the value it just read.
        /// </summary>
        public bool SilenceAlarms
        {
            get { return _silenceAlarms; }
            set
            {
                _silenceAlarms = value;
                Settings.AddOrUpdate("SilenceAlarms", value);
                OnPropertyChanged("SilenceAlarms");
            }
        }

        /// <summary>
        /// Changing this re-queries SyncCommand only. BackupCommand shares CanSync but is not
        /// refreshed here.
        /// </summary>
        public bool IsSyncing
        {
            get { return _isSyncing; }
            set
            {
                _isSyncing = value;
                OnPropertyChanged("IsSyncing");
                SyncCommand.ChangeCanExecute();
            }
        }

        AsyncCommand _syncCommand;
        public AsyncCommand SyncCommand
        {
            get { return _syncCommand ?? (_syncCommand = new AsyncCommand(ExecuteSyncCommand, CanSync, this)); }
        }
        AsyncCommand _backupCommand;
        public AsyncCommand BackupCommand
        {
            get { return _backupCommand ?? (_backupCommand = new AsyncCommand(ExecuteBackupCommand, CanSync, this)); }
        }

        public UtilityViewModel(
            ISettingsService settingsService, 
            IDeviceInfoService deviceInfoService, 
            IMaintenanceService maintenanceService, 
            INotificationService notificationService,
            IApp app,
            IDialogService dialogService) : base(settingsService)
        {
            _settingsService = settingsService;
            _deviceInfoService = deviceInfoService;
            _maintenanceService = maintenanceService;
            _notificationService = notificationService;
            _app = app;
            _dialogService = dialogService;

            var storedAccountName = settingsService.GetString("AccountName", string.Empty);
            // A stored AccountName setting takes precedence. Otherwise the platform's account
            // settings supply it, and the result may be null if neither is available.
            AccountName = !string.IsNullOrEmpty(storedAccountName) ? storedAccountName :
                    settingsService.GetAccountSettings(_deviceInfoService.Platform)?.AccountName;
     
            // Load settings
            SilenceAlarms = Settings.GetBool("SilenceAlarms", false);

            // This runs the setter, which creates SyncCommand lazily through its getter, so the
            // command already exists before any binding reads it.
            IsSyncing = _app.IsSyncing;

            // These handlers mirror a sync started outside this screen by setting IsSyncing and
            // showing or hiding the loading overlay.
            _app.OnSynchronizationStarted += App_OnSynchronizationStarted;
            _app.OnSynchronizationCompleted += App_OnSynchronizationCompleted;
        }

        private bool CanSync()
        {
            return !IsSyncing;
        }

        private async Task ExecuteSyncCommand()
        {
            if (IsSyncing)
                return;

            IsSyncing = true;
            // This flag is cleared before the sync so that a flag left set by an earlier
            // interrupted run does not carry over.
            _settingsService.AddOrUpdate("ChecklistUpkeepInProgress", false);

            try
            {
                _dialogService.ShowLoading(AppResources.Syncing);
                // Reachability is checked before any work. When the API cannot be reached, an
                // alert is shown and the method returns, and the finally block still resets the
                // state.
                var result = await _deviceInfoService.IsApiReachable();
                if (result == false)
                {
                    // no server connection
                    Logger.Info(string.Format("Connection Failure: (OS) Connection Verified? {0}, Api Reachable? {1}", _deviceInfoService.IsConnected, result));
                    await _dialogService.DisplayAlertAsync(AppResources.ApiNotReachableAlert, null, AppResources.OkButtonLabel);
                    return;
                }

                await Synchronize();
            }
            catch (Exception e)
            {
                Logger.Error("Error during user triggered sync: " + e.Message);
                // An unauthorized response is only logged and gets no general error dialog. Every
                // other failure shows one.
                if (e is ApiException && ((ApiException)e).StatusCode == HttpStatusCode.Unauthorized)
                {
                }
                else
                {
                    await _dialogService.DisplayAlertAsync(AppResources.GeneralErrorMessage, null, AppResources.OkButtonLabel);
                }
            }
            finally
            {
                // IsSyncing is cleared and the overlay hidden on every path. This also covers the
                // overlay Backup shows, because Backup never hides it.
                IsSyncing = false;
                _dialogService.HideLoading();
            }
        }

        /// <summary>
        /// This follows the same reachability and error handling as the sync command. The loading
        /// overlay comes from Backup itself, and this method's finally block hides it.
        /// </summary>
        private async Task ExecuteBackupCommand()
        {
            if (IsSyncing)
                return;

            IsSyncing = true;
            
            try
            {
                var result = await _deviceInfoService.IsApiReachable();
                if (result == false)
                {
                    // no server connection
                    Logger.Info(string.Format("Connection Failure: (OS) Connection Verified? {0}, Api Reachable? {1}", _deviceInfoService.IsConnected, result));
                    await _dialogService.DisplayAlertAsync(AppResources.ApiNotReachableAlert, null, AppResources.OkButtonLabel);
                    return;
                }
                await Backup();   
            }
            catch (Exception e)
            {
                Logger.Error("Error during user triggered backup: " + e.Message);
                if (e is ApiException && ((ApiException)e).StatusCode == HttpStatusCode.Unauthorized)
                {
                }
                else
                {
                    await _dialogService.DisplayAlertAsync(AppResources.GeneralErrorMessage, null,  AppResources.OkButtonLabel);
                }
            }
            finally
            {
                IsSyncing = false;
                _dialogService.HideLoading();
            }
        }
               
        private async Task Synchronize()
        {
            Logger.Info("User triggered manual sync");
            // Backup sets these flags to true after a failed upload; they tell the next manual
            // sync to retry the backup before syncing.
            var primaryDbNeedsUpload = _settingsService.GetBool("PrimaryDBNeedsUpload", false);
            var loggingDbNeedsUpload = _settingsService.GetBool("LogDBNeedsUpload", false);
            if (primaryDbNeedsUpload || loggingDbNeedsUpload)
            {
                Logger.Info("Databse Backup Required, attempting to backup now...");
                await Backup();
            }
            // A freshly constructed CancellationToken can never be cancelled, so the sync runs to
            // completion or throws.
            await Services.ServiceLocator.Current.Resolve<ISyncService>().Sync(new CancellationToken(), true);

            // Two checklist-related settings are reset once the sync has succeeded; if Sync
            // throws, they are left as they were.
            _settingsService.AddOrUpdate("ChecklsitOpenRequestInProgress", false);
            _settingsService.AddOrUpdate("DelayedChecklistId", 0);

            // Schedule the rest
            _maintenanceService.ScheduleSync();
        }
        /// <summary>
        /// Errors are caught and logged at Info level, so callers' catch blocks never see a backup
        /// failure. The needs-upload flags are only updated for uploads that actually returned a
        /// result.
        /// </summary>
        private async Task Backup()
        {
            Logger.Info("User triggered manual Backup");

            try
            {
                _dialogService.ShowLoading(AppResources.BackupDatabase);
                var dataService = Services.ServiceLocator.Current.Resolve<IApiDataService>();
                var accountSettings = _settingsService.GetAccountSettings(_deviceInfoService.Platform);
                var creds = _settingsService.GetS3Credentials();
                string logPath = null;
                if (creds != null)
                {
                    // The S3 host suffix is removed and only the first path segment is kept. For
                    // example, "bucket" + suffix + "/responses/x" yields logPath "bucket".
                    var path = creds.ResponsesPath?.Replace(".s3.amazonaws.com", "");
                    if (!string.IsNullOrEmpty(path))
                    {
                        logPath = path.Split('/')[0];
                    }
                }
                if (string.IsNullOrEmpty(logPath))
                {
                    // The fixed "V2Backup" folder is used when there are no credentials or the
                    // path gives no segment.
                    logPath = "V2Backup";
                }
                // The address is built from the upload route, the folder, "/database/", the
                // account name and the device's unique id. A null AccountName becomes an empty
                // segment. The same address serves both uploads.
                var url = "https://backup.example/" + ApiV3Routes.ImageUpload + logPath + "/database/" + AccountName + "/" + _deviceInfoService.UniqueDeviceId;
                if (!await dataService.UploadDatabase(url))
                {
                    Logger.Info("Primary DB upload failed, scheduling a retry...");
                    // Recording the failure here makes the next call to Synchronize run Backup
                    // again before syncing.
                    _settingsService.AddOrUpdate("PrimaryDBNeedsUpload", true);
                } else
                {
                    Logger.Info("Primary DB upload successful");
                    _settingsService.AddOrUpdate("PrimaryDBNeedsUpload", false);
                }
                // The logging database upload runs regardless of whether the primary upload
                // succeeded, and its outcome is tracked by its own flag.
                if (!await dataService.UploadLoggingDatabase(url))
                {
                    Logger.Info("Log DB upload failed, scheduling a retry...");
                    _settingsService.AddOrUpdate("LogDBNeedsUpload", true);
                } else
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

        private void App_OnSynchronizationStarted(object sender = null)
        {
            IsSyncing = true;
            // The app event can also arrive while a manual command is already running; both paths
            // set the same flag and show the same overlay.
            _dialogService.ShowLoading(AppResources.Syncing);
        }

        private void App_OnSynchronizationCompleted()
        {
            IsSyncing = false;
            _dialogService.HideLoading();
        }
    }
}
