/*
 * Two full-screen alert activities that can appear over the lock screen, wake the display and hold
 * a wake lock while shown. AuthenticationActivity refreshes device credentials: OnCreate resolves
 * or builds its services, then the first OnResume reads tokens or an invite code from the
 * launching intent, runs the account migration or token reset, and finishes the activity.
 * MessageActivity shows a title and body passed in the intent, and when its close button is tapped
 * it cancels that notification and finishes. Each activity clears its static CurrentAlarm,
 * releases its wake lock and starts MainActivity in OnStop.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Widget;
using AndroidX.Core.App;
using Android.Media;
using AlnoVio.Core.Data;
using Android.Runtime;
using AlnoVio.Logging;
using AlnoVio.Cross.Droid.BackgroundTasks;
using Firebase.Iid;
using Acr.UserDialogs;
using AlnoVio.Core.Models.PushNotification;
using Newtonsoft.Json;
using AlnoVio.Core.Resources;
using AlnoVio.Cross.Services;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Services;
using AlnoVio.Cross.Droid.Services;
using Android.Views;
using AlnoVio.Core.Extensions;

namespace AlnoVio.Cross.Droid.Alarm
{
    /// <summary>
    /// NoHistory drops the activity from the back stack once the user leaves it, and SingleInstance
    /// keeps it as the only activity in its own task.
    /// </summary>
    [Activity(Label = "RensaZa Alert", Exported = false, NoHistory = true, Theme = "@style/MainTheme", LaunchMode = LaunchMode.SingleInstance, ParentActivity = typeof(MainActivity))]
    public class AuthenticationActivity : Activity
    {
        private bool _isAppRunning;
        /// <summary>
        /// Refers to the live instance from OnCreate until OnStop, OnDestroy or a cancel clears it.
        /// It is static, so all instances of this class share it, and it is separate from
        /// MessageActivity.CurrentAlarm.
        /// </summary>
        public static Activity CurrentAlarm { get; private set; }
        PowerManager.WakeLock WakeLock;
        /// <summary>
        /// Set on the first Authenticate call and never reset, so later resumes of the same
        /// instance skip the credential work.
        /// </summary>
        bool IsSyncStarted;
        Button _cancelButton;
        IDeviceInfoService deviceInfoService;
        ISyncService syncService;
        ISettingsService settingsService;
        IAuthenticationService authService;
        INotificationService notificationService;
        IPushNotificationRegistrationService pnRegistration;
        IApiDataService dataService;
        IMaintenanceService maintenanceService;
        ITimeService timeService;
        ICustomerTaskResponseService customerTaskResponseService;
        IMessageService customerMessageService;
        protected string IconKey => "refresh";
        protected string CancelButtonText => AppResources.SyncCloseButton;
        /// <summary>
        /// Delay in milliseconds before EnableSyncCancel enables the close button; 60000 ms is one
        /// minute.
        /// </summary>
        static int TimeOut = 60000; //default timout duration

        protected override void OnCreate(Bundle savedInstanceState)
        {
            Logger.Info("AuthenticationActivity:OnCreate()");
            base.OnCreate(savedInstanceState);

            // Services are set up before anything else so they exist by the time OnResume calls
            // Authenticate.
            SetupDependencies();

            CurrentAlarm = this;

            RequestWindowFeature(WindowFeatures.NoTitle);
            // These flags let the alert show on top of the lock screen, dismiss a non-secure
            // keyguard, and switch the screen on and keep it on while the window is visible.
            Window.AddFlags(
                WindowManagerFlags.DismissKeyguard
                    | WindowManagerFlags.ShowWhenLocked
                    | WindowManagerFlags.TurnScreenOn
                    | WindowManagerFlags.KeepScreenOn);
            AcquireWakeLock();
            // The layout must be set before SetControlValues, which looks up its views by id.
            SetContentView(Resource.Layout.activity_alarm);
            SetControlValues(this);
        }

        private void SetupDependencies()
        {
            Logger.Info("Setting up dependencies for AuthenticationActivity...");
            _isAppRunning = Xamarin.Forms.Application.Current != null; //if the app is running, let's use it's DI container to resolve dependencies
            if (_isAppRunning)
            {
                Logger.Info("AuthenticationActivity - App is running - resolving dependencies from app's dependency container...");
                syncService = ServiceLocator.Current.Resolve<ISyncService>();
                settingsService = ServiceLocator.Current.Settings;
                authService = ServiceLocator.Current.Resolve<IAuthenticationService>();
                notificationService = ServiceLocator.Current.Resolve<INotificationService>();
                pnRegistration = ServiceLocator.Current.Resolve<IPushNotificationRegistrationService>();
                dataService = ServiceLocator.Current.Resolve<IApiDataService>();
                maintenanceService = ServiceLocator.Current.Resolve<IMaintenanceService>();
                timeService = ServiceLocator.Current.Resolve<ITimeService>();
                customerTaskResponseService = ServiceLocator.Current.Resolve<ICustomerTaskResponseService>();
                customerMessageService = ServiceLocator.Current.Resolve<IMessageService>();
            }
            else
            {
                Logger.Info("AuthenticationActivity - App is NOT running - instantiating new dependencies...");
                // Without a running app there is no container, so the same object graph is built
                // by hand. Order matters because each constructor takes services created above it,
                // starting with the settings service that most of them need.
                settingsService = new SettingsService();

                var deviceInfoService = new DeviceInfoService(settingsService);
                var database = new SqliteRensaZaDatabase();

                var fileSystemService = new FileSystemService(PCLStorage.FileSystem.Current);
                var dataCache = new ApiDataCache(fileSystemService);
                // The data service, with its file cache and the SQLite database, is the shared
                // backend for most domain services built below.
                dataService = new ApiDataService(new ApiClient(), deviceInfoService, fileSystemService, dataCache, settingsService, database);

                var systemTimeService = new AndroidSystemTimeService();
                timeService = new TimeService(systemTimeService, settingsService);

                var customerInfoService = new CustomerInfoService(database, dataService, settingsService, timeService);


                var localizationService = new Services.LocalizationService(database, settingsService);
                notificationService = new NotificationService();
                var colorPicker = new Controls.ColorPicker();
                var dialogService = new Core.Services.DialogService(colorPicker);
                var checklistService = new ChecklistService(dataService, database, fileSystemService, notificationService, timeService, localizationService, settingsService, dialogService);
                var timedLogService = new TimedLogService(dataService, database, timeService, notificationService, settingsService);
                var assessmentService = new AssessmentService(dataService, database, fileSystemService, notificationService, timeService, localizationService, settingsService);

                pnRegistration = new PushNotificationRegistrationService();

                // The push registration and sync services take no arguments, but they must exist
                // before AuthenticationService, which receives both.
                syncService = new SyncService();
                customerTaskResponseService = new CustomerTaskResponseService(dataService, database, timeService, notificationService, settingsService, fileSystemService);
                customerMessageService = new MessageService(dataService, database, timeService, settingsService);

                // MaintenanceService takes the task-response and message services, so those two
                // are created just before it.
                maintenanceService = new MaintenanceService(dataCache, dataService, checklistService,
                    database, notificationService, customerInfoService, localizationService, deviceInfoService, fileSystemService,
                    timedLogService, timeService, settingsService, assessmentService, customerTaskResponseService, customerMessageService, dialogService);
                // used within bluetooth service
                var bluetoothService = new BluetoothService(settingsService, Logger.Current);

                // AuthenticationService is built last because it depends on nearly every service
                // above, including maintenance, push registration and sync.
                authService = new AuthenticationService(settingsService, dataService, maintenanceService, customerInfoService,
                    deviceInfoService, bluetoothService, dialogService, pnRegistration, notificationService, syncService);
            }
        }
        /// <summary>
        /// Runs the credential work once per instance and then closes the activity. OnResume starts
        /// it without awaiting, so the try/catch here is what keeps a failure from escaping, and
        /// the finally block runs whether migration and token reset succeed or throw.
        /// </summary>
        private async void Authenticate()
        {
            if(IsSyncStarted)
            {
                Logger.Info("AuthenticationActivity Authenticate() has already started.");
                return; // We only want to run sync once since this is getting as start type OnResume
            }

            IsSyncStarted = true; // prevent re-sync
            try
            {
                // The refresh flag is raised before any await and lowered in the finally block, so
                // it stays set for the span of the migration and token reset, including when they
                // fail.
                settingsService.IsCredentialRefreshing = true;

                // All four values come from extras on the launching intent; a missing extra reads
                // as null and is treated the same as empty below.
                string migrateInviteCode = Intent.GetStringExtra("background_invite_code");
                string accountName = Intent.GetStringExtra("background_account_name");
                string authToken = Intent.GetStringExtra("background_auth_token");
                string refreshToken = Intent.GetStringExtra("background_refresh_token");

                // Migration needs both the invite code and the account name. If either is null or
                // empty, this step is skipped and only the token check below applies.
                if(!string.IsNullOrEmpty(migrateInviteCode) && !string.IsNullOrEmpty(accountName))
                {
                    await authService.MigrateAccount(migrateInviteCode, accountName, false);
                }

                // A token reset needs both tokens. A non-empty account name is stored in settings
                // first, so it is in place before ResetToken runs.
                if (!string.IsNullOrEmpty(authToken) && !string.IsNullOrEmpty(refreshToken))
                {
                    if (!string.IsNullOrEmpty(accountName))
                    {
                        settingsService.AddOrUpdate("AccountName", accountName, string.Empty);
                    }

                    await authService.ResetToken(authToken, refreshToken, true);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Issue encountered during AuthenticationActivity Authenticate(): {ex}");
            }
            finally
            {
                IsSyncStarted = true;
                // Finally, finish the alarm...

                // Combining FLAG_ACTIVITY_NEW_TASK and finishAndRemoveTask() results in kind of double stack being popped,
                // akin to onBackPressed()"
                if ((int)Android.OS.Build.VERSION.SdkInt >= 21)
                    FinishAndRemoveTask();
                else
                    Finish();
                // Cleared only after the activity has been asked to finish, so the flag stays up
                // until both the work and the close request are done.
                settingsService.IsCredentialRefreshing = false;
            }
        }
        /// <summary>
        /// Every resume calls Authenticate, and its started flag makes each call after the first
        /// return at once.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            Logger.Info("AuthenticationActivity:OnResume()");
            // start manual sync after UI is available
            Authenticate();
        }
        protected override void OnPause()
        {
            base.OnPause();
            Logger.Info("AuthenticationActivity:OnPause()");
        }

        /// <summary>
        /// Fills the alarm layout. The icon text is drawn with the Material Icons font, where a
        /// word such as refresh renders as its glyph, and the message text is fixed. The close
        /// button starts disabled and only EnableSyncCancel turns it on. A failure to find a view
        /// or load the font is logged and swallowed so that OnCreate continues.
        /// </summary>
        protected virtual void SetControlValues(AuthenticationActivity syncActivity)
        {
            try
            {
                var iconView = FindViewById<TextView>(Resource.Id.m_icon);
                var iconFont = Typeface.CreateFromAsset(Assets, "MaterialIcons-Regular.ttf");
                iconView.Typeface = iconFont;
                iconView.Text = syncActivity.IconKey;

                var adviceView = FindViewById<TextView>(Resource.Id.m_alert_message);
                adviceView.Text = string.Format("Refreshing Device Credentials!");

                _cancelButton = FindViewById<Button>(Resource.Id.m_close_button);
                _cancelButton.Text = syncActivity.CancelButtonText;
                _cancelButton.Click += CancelAlarm;
                _cancelButton.Enabled = false;
            }
            catch (Exception ex)
            {
                Logger.Error($"Issue encountered when Setting ControlValues for Authentication Activity: {ex}");
            }
        }

        /// <summary>
        /// Every stop starts MainActivity, including the stop that follows when Authenticate
        /// finishes the activity. NewTask with ClearTop and SingleTop reuses an existing
        /// MainActivity and clears anything above it instead of stacking a copy, and ReorderToFront
        /// brings it forward.
        /// </summary>
        protected override void OnStop()
        {
            Logger.Debug($"AuthenticationActivity:OnStop()");
            var intentFlags = ActivityFlags.NewTask | ActivityFlags.SingleTop | ActivityFlags.ClearTop | ActivityFlags.NoUserAction | ActivityFlags.ReorderToFront | ActivityFlags.FromBackground;
            // start new task
            Intent intent = new Intent(this, typeof(MainActivity));
            intent.SetFlags(intentFlags);
            StartActivity(intent);

            // Clearing the static reference and releasing the wake lock here lets the screen sleep
            // again as soon as the alert leaves view, without waiting for OnDestroy.
            CurrentAlarm = null;
            ReleaseWakeLock();
            base.OnStop();
        }
        protected override void OnDestroy()
        {
            Logger.Debug($"AuthenticationActivity:OnDestroy()");
            CurrentAlarm = null;
            base.OnDestroy();
        }

        /// <summary>
        /// Creates a full wake lock that turns the screen on when acquired. On release it resets
        /// the user-activity timer, so the display stays lit a little longer.
        /// </summary>
        void AcquireWakeLock()
        {
            var powerManager = (PowerManager)GetSystemService(PowerService);
            var wakeLockFlags = WakeLockFlags.Full | WakeLockFlags.AcquireCausesWakeup | WakeLockFlags.OnAfterRelease;
            WakeLock = powerManager.NewWakeLock(wakeLockFlags, "BRIREVAN_AUTHENTICATE");
            // With reference counting off, the single Release in ReleaseWakeLock frees the lock no
            // matter how many times it was acquired.
            WakeLock.SetReferenceCounted(false);
            Logger.Info("Acquiring AuthenticationActivity WakeLock");
            WakeLock.Acquire();
        }
        void ReleaseWakeLock()
        {
            // The null check and reset make release idempotent: a second call finds no lock and
            // does nothing.
            if (WakeLock != null)
            {
                Logger.Info("Releasing AuthenticationActivity WakeLock");
                WakeLock.Release();
                WakeLock = null;
            }
        }
        /// <summary>
        /// Waits TimeOut milliseconds on a thread-pool thread, then enables the close button
        /// through RunOnUiThread, because the view may only be touched on the UI thread.
        /// _cancelButton must already have been set by SetControlValues.
        /// </summary>
        void EnableSyncCancel()
        {
            Logger.Info($"AuthenticationActivity:EnableSyncCancel()");
            Task.Run(() =>
            {
                Logger.Info("before:");
                Thread.Sleep(TimeOut); // wait a certain amount of time

                // enable sync/cancel
                Logger.Info($"Timeout reached for Authentication Process Alarm, enabling manual cancel button");
                Logger.Info("after:");
                RunOnUiThread(() =>
                {
                    _cancelButton.Enabled = true;
                });

                Logger.Info(".... Cancel button enabled");
            });
        }

        /// <summary>
        /// Close button handler: clears the static reference and finishes, after which OnStop
        /// releases the wake lock and starts MainActivity.
        /// </summary>
        void CancelAlarm(object sender, EventArgs e)
        {
            Logger.Info("User canceled AuthenticationActivity full sync");
            CurrentAlarm = null;
            Finish();
        }
    }

    /// <summary>
    /// Has the same window and launch setup as AuthenticationActivity, but shows a message from the
    /// intent and does no background work.
    /// </summary>
    [Activity(Label = "RensaZa Alert", Exported = false, NoHistory = true, Theme = "@style/MainTheme", LaunchMode = LaunchMode.SingleInstance, ParentActivity = typeof(MainActivity))]
    public class MessageActivity : Activity
    {
        private bool _isAppRunning;
        /// <summary>
        /// Static and separate from AuthenticationActivity.CurrentAlarm, so each alert type tracks
        /// its own live instance.
        /// </summary>
        public static Activity CurrentAlarm { get; private set; }
        PowerManager.WakeLock WakeLock;
        bool IsSyncStarted;
        Button _cancelButton;
        IDeviceInfoService _deviceInfoService;
        ISyncService _syncService;
        ISettingsService _settingsService;
        IAuthenticationService _authService;
        private Android.App.NotificationManager notificationManager;

        protected string IconKey => "warning";
        protected string CancelButtonText => AppResources.SyncCloseButton;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            Logger.Info("MessageActivity:OnCreate()");
            base.OnCreate(savedInstanceState);

            SetupDependencies();

            CurrentAlarm = this;

            RequestWindowFeature(WindowFeatures.NoTitle);
            Window.AddFlags(
                WindowManagerFlags.DismissKeyguard
                    | WindowManagerFlags.ShowWhenLocked
                    | WindowManagerFlags.TurnScreenOn
                    | WindowManagerFlags.KeepScreenOn);
            AcquireWakeLock();
            SetContentView(Resource.Layout.activity_alarm);
            SetControlValues(this);
        }
        /// <summary>
        /// Looks up only the system NotificationManager, which CancelAlarm uses to remove the
        /// notification this alert was shown for.
        /// </summary>
        private void SetupDependencies()
        {
            Logger.Info("Setting up dependencies for MessageActivity...");
            _isAppRunning = Xamarin.Forms.Application.Current != null;
            notificationManager = (Android.App.NotificationManager)GetSystemService(NotificationService);
        }
        protected override void OnResume()
        {
            base.OnResume();
            Logger.Info("MessageActivity:OnResume()");
        }
        protected override void OnPause()
        {
            base.OnPause();
            Logger.Info("MessageActivity:OnPause()");
        }

        protected virtual void SetControlValues(MessageActivity messageActivity)
        {
            try
            {
                var iconView = FindViewById<TextView>(Resource.Id.m_icon);
                var iconFont = Typeface.CreateFromAsset(Assets, "MaterialIcons-Regular.ttf");
                iconView.Typeface = iconFont;
                iconView.Text = messageActivity.IconKey;

                // Examples: title Reminder with an empty body gives Reminder - Alert!; with no
                // title, a body of Check fridge is shown as is; with neither, the text is just
                // Alert!.
                var notificationTitle = Intent.GetStringExtra("notification_title");
                var notificationBody = Intent.GetStringExtra("notification_body");
                if(string.IsNullOrEmpty(notificationBody))
                    notificationBody = "Alert!";
                if (!string.IsNullOrEmpty(notificationTitle)) 
                    notificationBody = notificationTitle + " - " + notificationBody;
                
                var messageView = FindViewById<TextView>(Resource.Id.m_alert_message);
                messageView.Text = notificationBody;

                _cancelButton = FindViewById<Button>(Resource.Id.m_close_button);
                _cancelButton.Text = messageActivity.CancelButtonText;
                _cancelButton.Click += CancelAlarm;
                // Unlike the authentication alert, this button is usable at once because there is
                // no background work to wait for.
                _cancelButton.Enabled = true;
            }
            catch (Exception ex)
            {
                Logger.Error($"Issue encountered with SetControlValue on MessageActivity: {ex}");
            }
        }

        /// <summary>
        /// Same as AuthenticationActivity.OnStop: it brings MainActivity forward, clears the static
        /// reference and releases the wake lock.
        /// </summary>
        protected override void OnStop()
        {
            Logger.Debug($"MessageActivity:OnStop()");
            var intentFlags = ActivityFlags.NewTask | ActivityFlags.SingleTop | ActivityFlags.ClearTop | ActivityFlags.NoUserAction | ActivityFlags.ReorderToFront | ActivityFlags.FromBackground;
            // start new task
            Intent intent = new Intent(this, typeof(MainActivity));
            intent.SetFlags(intentFlags);
            StartActivity(intent);

            CurrentAlarm = null;
            ReleaseWakeLock();
            base.OnStop();
        }
        protected override void OnDestroy()
        {
            Logger.Debug($"MessageActivity:OnDestroy()");
            CurrentAlarm = null;
            base.OnDestroy();
        }

        void AcquireWakeLock()
        {
            var powerManager = (PowerManager)GetSystemService(PowerService);
            var wakeLockFlags = WakeLockFlags.Full | WakeLockFlags.AcquireCausesWakeup | WakeLockFlags.OnAfterRelease;
            WakeLock = powerManager.NewWakeLock(wakeLockFlags, "BRIREVAN_MESSAGE");
            WakeLock.SetReferenceCounted(false);
            Logger.Info("Acquiring MessageActivity WakeLock");
            WakeLock.Acquire();
        }
        void ReleaseWakeLock()
        {
            if (WakeLock != null)
            {
                Logger.Info("Releasing MessageActivity WakeLock");
                WakeLock.Release();
                WakeLock = null;
            }
        }



        /// <summary>
        /// Removes the posted notification using the tag and group id carried in the intent; the
        /// group id is 0 when the extra is absent or the intent is null. Any error from the cancel
        /// is logged and ignored, so the activity still closes.
        /// </summary>
        void CancelAlarm(object sender, EventArgs e)
        {
            var notificationGroupId = Intent?.GetIntExtra("notification_group_id", 0) ?? 0;
            var notificationTag = Intent?.GetStringExtra("notification_tag"); // this is unique to specific notifications
            try
            {
                // Cancel Notification
                notificationManager.Cancel(notificationTag, notificationGroupId);
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }
            Logger.Info("User canceled MessageActivity full sync");
            CurrentAlarm = null;
            Finish();
        }
    }
}
