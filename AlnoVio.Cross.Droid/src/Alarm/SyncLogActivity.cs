/*
 * Shows the same full-screen sync layout as the full-sync screen, but its work is pushing logs
 * through IMaintenanceService.PushLogs. OnCreate gets the services, either from the app's locator
 * when the Forms app is up or by building a whole service graph in RefreshDependencies. It then
 * sets window flags, takes a wake lock and fills the layout. OnResume calls Sync, which starts the
 * push at most once per instance and closes the screen when it ends; OnStop brings MainActivity
 * forward and releases the wake lock, and the static CurrentAlarm tracks the live instance.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using AlnoVio.Core.Data;
using AlnoVio.Core.Resources;
using AlnoVio.Core.Services;
using AlnoVio.Cross.Droid.Controls;
using AlnoVio.Cross.Droid.Services;
using AlnoVio.Cross.Services;
using PCLStorage;
using System;
using AlnoVio.Cross.Droid.BackgroundTasks;
using Logger = AlnoVio.Logging.Logger;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Helpers;
using Task = System.Threading.Tasks.Task;

namespace AlnoVio.Cross.Droid.Alarm
{
    /// <summary>
    /// With SingleInstance the screen runs as the only activity in its own task, and NoHistory
    /// keeps it out of the back stack. Exported = false limits launches to this app.
    /// </summary>
    [Activity(Label = "RensaZa Alert", LaunchMode = Android.Content.PM.LaunchMode.SingleInstance,
        ParentActivity = typeof(MainActivity), Theme = "@style/MainTheme",
        NoHistory = true, Exported = false)]
    public class SyncLogActivity : Activity
    {
        private bool _isAppRunning;
        private IDeviceInfoService _deviceInfoService;
        private PowerManager.WakeLock WakeLock;
        /// <summary>
        /// Guards Sync so that a second OnResume on this instance neither starts another push nor
        /// finishes the screen early.
        /// </summary>
        private bool IsSyncStarted = false;
        
        private Button _cancelButton;
        
        /// <summary>
        /// Set by SetupDependencies on both paths; Sync awaits its PushLogs.
        /// </summary>
        private IMaintenanceService _maintenanceService;
        int TimeOut = 2000;
        int SecondTryTimeout = 60000;
        
        private ISyncService _syncService;
        /// <summary>
        /// Separate from SyncActivity.CurrentAlarm; set in OnCreate and cleared in OnStop,
        /// OnDestroy and CancelAlarm.
        /// </summary>
        public static Activity CurrentAlarm { get; private set; }

        protected string IconKey => "refresh";
        protected string CancelButtonText => AppResources.SyncCloseButton;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            Logger.Info($"{GetType().Name}:OnCreate()");
            base.OnCreate(savedInstanceState);

            // Must come before OnResume, whose Sync call reads _syncService.
            SetupDependencies();
            
            CurrentAlarm = this;

            // Has to come before SetContentView, since Android refuses window features once
            // content is set.
            RequestWindowFeature(WindowFeatures.NoTitle);

            Window.AddFlags(WindowManagerFlags.TurnScreenOn
                            | WindowManagerFlags.DismissKeyguard
                            | WindowManagerFlags.ShowWhenLocked
                            | WindowManagerFlags.KeepScreenOn);

            AcquireWakeLock();
            
            // Reuses the full-sync layout; only the text set in SetControlValues differs.
            SetContentView(Resource.Layout.activity_sync);

            SetControlValues(this);
        }

        /// <summary>
        /// Takes the instance to read its IconKey and CancelButtonText. A missing view or font
        /// asset is logged and swallowed, which can leave _cancelButton null.
        /// </summary>
        protected virtual void SetControlValues(SyncLogActivity syncActivity)
        {
            try
            {
                var mainIcon = (TextView)FindViewById(Resource.Id.sync_icon);
                Typeface iconFont = Android.Graphics.Typeface.CreateFromAsset(Assets, "MaterialIcons-Regular.ttf");
                mainIcon.Typeface = iconFont;
                // The Material Icons font draws the ligature name refresh as its icon glyph.
                mainIcon.Text = syncActivity.IconKey;

                var syncText = (TextView) FindViewById(Resource.Id.sync_text);
                syncText.Text = string.Format("Log Data Sync In Progress!");

                _cancelButton = (Button) FindViewById(Resource.Id.cancelSync);
                _cancelButton.Text = syncActivity.CancelButtonText;
                _cancelButton.Click += new EventHandler(CancelAlarm);
                _cancelButton.Enabled = true;
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Issue encountered when Setting ControlValues for {0}: {1}", GetType().Name, ex));
            }
        }

        private void SetupDependencies()
        {
            Logger.Info($"Setting up dependencies for {GetType().Name}...");
            // Application.Current is null when the process was started for this activity without a
            // Forms app. The locator then has nothing to resolve, so the fallback builds its own
            // services.
            _isAppRunning = Xamarin.Forms.Application.Current != null;

            if (_isAppRunning)
            {
                Logger.Info($"App is running - resolving dependencies " +
                            $"from app's dependency container...");
                _syncService = ServiceLocator.Current.Resolve<ISyncService>();
                _maintenanceService = ServiceLocator.Current.Resolve<IMaintenanceService>();
            }
            else
            {
                Logger.Info($"App is NOT running - instantiating new " +
                            $"dependencies for {GetType().Name}...");
                RefreshDependencies();
            }
        }

        /// <summary>
        /// Instantiates a new set of core-dependencies to be used
        /// in the background when the app itself is not running at runtime.
        /// This is needed in order to be able to push-out sync logs
        /// in the background/ outside the application at runtime.
        /// Instantiate all dependencies as all services depend on these.
        /// </summary>
        private void RefreshDependencies()
        {
                // The order follows the constructors: each service takes ones built before it. One
                // instance each of the settings, database, file system, cache, data and time
                // services is passed to every service that needs it, so the whole graph shares
                // them.
                var settingsService = new SettingsService();
                var deviceInfoService = new DeviceInfoService(settingsService);
                var database = new SqliteRensaZaDatabase();
                // Wraps PCLStorage's FileSystem.Current; the cache and the data service are built
                // on this same wrapper.
                var filesSystem = new FileSystemService(FileSystem.Current);
                var cache = new ApiDataCache(filesSystem);
                // Combines a new ApiClient with the device info, file system, cache, settings and
                // database. Six of the services built below, and MaintenanceService, take it.
                var dataService = new ApiDataService(new ApiClient(), deviceInfoService, 
                    filesSystem, cache, settingsService, database);
                var systemTimeService = new AndroidSystemTimeService();
                var timeService = new TimeService(systemTimeService, settingsService);
                var customerInfoService = new CustomerInfoService(database, dataService, settingsService, timeService);
                var localizationService = new LocalizationService(database, settingsService);
                var notificationService = new NotificationService();
                var colorPicker = new ColorPicker();
                var dialogService = new DialogService(colorPicker);
                var checklistService = new ChecklistService(dataService, database, filesSystem,
                    notificationService,
                    timeService, localizationService, settingsService, dialogService);
                var timedLogService = new TimedLogService(dataService, database,
                    timeService, notificationService, settingsService);
                var assessmentService = new AssessmentService(dataService, database,
                    filesSystem,
                    notificationService, timeService, localizationService, settingsService);
                var taskResponseService = new CustomerTaskResponseService(dataService, database,
                    timeService, notificationService, settingsService, filesSystem);
                var messageService = new MessageService(dataService, database, timeService, 
                    settingsService);

                //Must-Have for the sync process...
                _syncService = new SyncService();

                // Receives sixteen of the instances built above and is the service that Sync
                // awaits.
                _maintenanceService = new MaintenanceService(
                    cache, dataService, checklistService, database, 
                    notificationService, customerInfoService, localizationService, deviceInfoService,
                    filesSystem, timedLogService, timeService, settingsService, assessmentService,
                    taskResponseService, messageService, dialogService);
        }

        private void Sync()
        {
            // The guard reads SyncService flags even though the work is
            // MaintenanceService.PushLogs. A lock or a running full sync therefore skips the log
            // push, and the screen closes.
            if (IsSyncStarted || _syncService.IsSyncLocked || _syncService.IsFullSyncRunning)
            {
                Logger.Info($"{GetType().Name} Sync() - Started: {IsSyncStarted}, " +
                            $"Locked: {_syncService.IsSyncLocked}, Log Sync Running: {_syncService.IsFullSyncRunning}");
                // If this instance already started the push, its finally will close the screen, so
                // only the not-started case finishes here.
                if (!IsSyncStarted)
                {
                    Finish();
                }
                return;
            }

            // Set before the work is posted, so any later resume hits the guard.
            IsSyncStarted = true;

            try
            {
                // The inner try wraps the whole push and its finally always closes the screen; the
                // outer catch only handles a failure of RunOnUiThread itself.
                RunOnUiThread(async () =>
                {
                    try
                    {
                        Logger.Info($"-------------------{GetType().Name} job started from {GetType().Name} at {TimeHelper.Now.ToString("t")}");
                        await _maintenanceService?.PushLogs();
                        Logger.Info($"-------------------{GetType().Name} job finished from {GetType().Name} at {TimeHelper.Now.ToString("t")}");
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"Error during {GetType().Name} sync process: " + ex.ToString());
                    }
                    finally
                    {
                        Finish();
                    }
                });
            }
            catch (Exception e)
            {
                Logger.Error("Error during sync " + e.ToString());
                Finish();
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
            Logger.Info($"{GetType().Name}:OnResume()");
            Sync();
        }

        protected override void OnPause()
        {
            base.OnPause();
            Logger.Info($"{GetType().Name}:OnPause()");
        }

        protected override void OnStop()
        {
            Logger.Debug($"{GetType().Name}:OnStop()");

            // Every stop, whether after Finish or after leaving via Home, sends MainActivity
            // forward. ClearTop, ReorderToFront and SingleTop reuse an existing instance instead
            // of stacking a new one, and NoUserAction marks the switch as not started by the user.
            var intent = new Intent(this, typeof(MainActivity));
            var intentFlags = ActivityFlags.NewTask |
                              ActivityFlags.ClearTop |
                              ActivityFlags.NoUserAction |
                              ActivityFlags.ReorderToFront |
                              ActivityFlags.FromBackground |
                              ActivityFlags.SingleTop;
            intent.SetFlags(intentFlags);

            StartActivity(intent);

            CurrentAlarm = null;
            // Released at stop, not destroy, so the device may sleep as soon as the screen is
            // hidden.
            ReleaseWakeLock();
            base.OnStop();
        }

        protected override void OnDestroy()
        {
            Logger.Debug($"{GetType().Name}:OnDestroy()");
            CurrentAlarm = null;

            base.OnDestroy();
        }

        void AcquireWakeLock()
        {
            var pm = (PowerManager)GetSystemService(Context.PowerService);

            // AcquireCausesWakeup turns the screen on at Acquire; OnAfterRelease resets the
            // user-activity timer at Release, so the screen stays lit briefly.
            var flags = WakeLockFlags.Full |
                        WakeLockFlags.AcquireCausesWakeup |
                        WakeLockFlags.OnAfterRelease;

            WakeLock = pm.NewWakeLock(flags, "BRIREVAN_SYNC");
            // Not reference-counted, so the one Release in ReleaseWakeLock frees it however many
            // times Acquire ran.
            WakeLock.SetReferenceCounted(false);

            Logger.Info($"Acquiring {GetType().Name} WakeLock");
            // Held with no timeout until ReleaseWakeLock runs in OnStop.
            WakeLock.Acquire();
        }

        void ReleaseWakeLock()
        {
            if (WakeLock != null)
            {
                Logger.Info($"Releasing {GetType().Name} WakeLock");
                WakeLock.Release();
                WakeLock = null;
            }
        }

        /// <summary>
        /// Waits TimeOut milliseconds (2000) on a pool thread, then posts the enable to the UI
        /// thread, since views may only be changed there.
        /// </summary>
        private void EnableSyncCancel()
        {
            Logger.Info($"{GetType().Name}:EnableSyncCancel()");
            Task.Run(() =>
            {
                Logger.Info($"before:");
                System.Threading.Thread.Sleep(TimeOut);
                Logger.Info($"Timeout reached for Log Sync Alarm, enabling manual cancel button");
                Logger.Info($"after:");
                RunOnUiThread(() => { _cancelButton.Enabled = true; });
                Logger.Info($".... Cancel button enabled");
            });
        }

        /// <summary>
        /// Clears CurrentAlarm at once rather than in OnStop; Finish then leads to OnStop, which
        /// relaunches MainActivity.
        /// </summary>
        private void CancelAlarm(object sender, EventArgs e)
        {
            Logger.Info($"User canceled {GetType().Name} full sync");
            CurrentAlarm = null;
            Finish();
        }
    }
}
