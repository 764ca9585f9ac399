/*
 * Shows a full-screen alarm over the lock screen, wakes the device and loops an alarm sound until
 * the user cancels, snoozes or starts the item. When the Forms app is already alive it takes its
 * services from the app's container; otherwise it builds its own service graph. On resume it asks
 * the subclass whether the alert is still due; only if it is does it start the sound through one
 * static player shared by all alarm screens. The static CurrentAlarm marks which screen owns that
 * player, and the buttons and lifecycle callbacks clear it so that OnDestroy knows whether to stop
 * the sound.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Media;
using Android.OS;
using Android.Views;
using Android.Widget;
using AlnoVio.Core;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Data;
using AlnoVio.Core.Helpers;
using AlnoVio.Core.Models;
using AlnoVio.Core.Services;
using AlnoVio.Cross.Droid.Controls;
using AlnoVio.Cross.Droid.Services;
using AlnoVio.Cross.Services;
using AlnoVio.Logging;
using PCLStorage;
using System;
using Xamarin.Essentials;
using DeviceInfoService = AlnoVio.Cross.Droid.Services.DeviceInfoService;
using LocalizationService = AlnoVio.Cross.Droid.Services.LocalizationService;

namespace AlnoVio.Cross.Droid.Alarm
{
    /// <summary>
    /// Subclasses supply the button texts, icon, due check and start intent, and read their item ID
    /// from the intent in StartOnResume.
    /// </summary>
    public abstract class AlarmActivityBase : Activity
    {
        /// <summary>
        /// Records which path SetupDependencies took, so OnDestroy stops the time service only when
        /// this activity created it.
        /// </summary>
        private bool _isAppRunning;
        protected IDeviceInfoService deviceInfoService;
        protected INotificationService notificationService;
        protected IChecklistService checklistService;
        protected ITimedLogService timedLogService;
        protected ITimeService timeService;
        protected ISettingsService settingsService;
        protected ICustomerTaskResponseService customerTaskResponseService;

        /// <summary>
        /// Text drawn with the Material Icons font, so it is an icon ligature name such as
        /// "warning" rather than a visible caption.
        /// </summary>
        protected abstract string IconKey { get; }

        protected abstract string StartButtonText { get; }

        protected abstract string SnoozeButtonText { get; }

        protected abstract string CancelButtonText { get; }

        /// <summary>
        /// Static and shared across instances: it points to the alarm screen that owns the shared
        /// player. OnDestroy stops the sound only when this is null or the screen itself.
        /// </summary>
        public static AlarmActivityBase CurrentAlarm { get; private set; }

        /// <summary>
        /// Held from OnCreate until OnStop so the screen stays on while the alarm shows.
        /// </summary>
        protected PowerManager.WakeLock WakeLock;

        /// <summary>
        /// Sound played when "UseLoudAlarms" is false; LoudAlarmResource is used when it is true.
        /// </summary>
        protected virtual int AlarmResource => Resource.Raw.alarm;

        protected virtual int LoudAlarmResource => Resource.Raw.loud;

        /// <summary>
        /// Static so a second alarm screen sees the sound already playing and does not start
        /// another player; StopAlarm sets it back to null.
        /// </summary>
        private static MediaPlayer _mediaPlayer;

        private Button _cancelButton;

        private Button _snoozeButton;

        private Button _startButton;

        /// <summary>
        /// Change what will happen onResume rather than using onCreate to dismiss the keyguard
        /// </summary>
        protected virtual void StartOnResume()
        {
        }

        // Add code that should execute when onResume is called.  It will occur before the alarm sound is played.
        protected virtual void FinishOnResume()
        {
        }

        /// <summary>
        /// Fills the protected service fields, either from the running app or by building new
        /// instances. Each constructor gets the instances built before it, so reordering these
        /// lines would pass uninitialised locals.
        /// </summary>
        private void SetupDependencies()
        {
            Logger.Info("Setting up dependencies for alarm activity...");
            // A non-null Forms application means the app process already set up its service
            // container.
            _isAppRunning = Xamarin.Forms.Application.Current != null;

            if (_isAppRunning)
            {
                Logger.Info("App is running - resolving dependencies from app's dependency container...");

                settingsService = ServiceLocator.Current.Settings;
                deviceInfoService = ServiceLocator.Current.Resolve<IDeviceInfoService>();
                notificationService = ServiceLocator.Current.Resolve<INotificationService>();
                checklistService = ServiceLocator.Current.Resolve<IChecklistService>();
                timedLogService = ServiceLocator.Current.Resolve<ITimedLogService>();
                timeService = ServiceLocator.Current.Resolve<ITimeService>();
                customerTaskResponseService = ServiceLocator.Current.Resolve<ICustomerTaskResponseService>();
            }
            else
            {
                Logger.Info("App is NOT running - instantiating new dependencies...");

                // Without the app, the whole graph is built here from one database, file service
                // and settings instance shared by every service.
                settingsService = new SettingsService();
                deviceInfoService = new DeviceInfoService(settingsService);
                var database = new SqliteRensaZaDatabase();
                var fileService = new FileSystemService(PCLStorage.FileSystem.Current);
                var cache = new ApiDataCache(fileService);
                var dataService = new ApiDataService(new ApiClient(), deviceInfoService, fileService, cache, settingsService, database);

                var systemTimeService = new AndroidSystemTimeService();
                // This time service belongs to this activity and is stopped in OnDestroy when
                // _isAppRunning is false.
                timeService = new TimeService(systemTimeService, settingsService);

                var customerInfoService = new CustomerInfoService(database, dataService, settingsService, timeService);
                var localizationService = new LocalizationService(database, settingsService);
                notificationService = new NotificationService();
                var colorPicker = new ColorPicker();
                var dialogService = new DialogService(colorPicker);
                checklistService = new ChecklistService(
                    dataService, database, fileService, notificationService, timeService, localizationService, settingsService, dialogService);
                timedLogService = new TimedLogService(dataService, database, timeService, notificationService, settingsService);
                customerTaskResponseService = new CustomerTaskResponseService(dataService, database, timeService, notificationService, settingsService, fileService);
            }
        }

        /// <summary>
        /// Order matters: services must exist before the diagnostics call, the window feature must
        /// be requested before SetContentView, and the controls are wired only after the layout is
        /// inflated.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetupDependencies();

            DeviceDiagnostics diagnostics = deviceInfoService.GetDeviceDiagnostics();
            Logger.Info("ALARM STARTED - App version " + diagnostics.AppVersion + " (" + diagnostics.AppBuild + ")");
            RequestWindowFeature(WindowFeatures.NoTitle);

            // Lets the activity show above the lock screen and turn the display on, then asks for
            // the keyguard to be dismissed with no callback.
            SetShowWhenLocked(true);
            SetTurnScreenOn(true);
            SetPersistent(true);
            var keyguardManager = GetSystemService("keyguard") as KeyguardManager;
            keyguardManager.RequestDismissKeyguard(this, null);

            AcquireWakeLock();

            // Setup root layout.
            SetContentView(Resource.Layout.layout_alert);

            // Buttons and the icon are looked up in the layout just set, so this must follow
            // SetContentView.
            SetControlValues(this);
        }

        /// <summary>
        /// Set the control values based off the property values set in the subclass of this class
        /// </summary>
        /// <param name="alarmActivity"></param>
        protected virtual void SetControlValues(AlarmActivityBase alarmActivity)
        {
            // Failures are logged and swallowed; any button not reached before the exception keeps
            // its layout text and has no click handler.
            try
            {
                // Set the alert icon.
                var icon = FindViewById<TextView>(Resource.Id.alert_icon);
                Typeface fontFamily = Typeface.CreateFromAsset(Assets, "MaterialIcons-Regular.ttf");
                icon.Typeface = fontFamily;
                icon.Text = alarmActivity.IconKey;

                // Set the cancel button click event.
                _cancelButton = FindViewById<Button>(Resource.Id.alert_cancel_button);
                _cancelButton.Text = alarmActivity.CancelButtonText;
                _cancelButton.Click += CancelAlarm;

                // Set the snooze button click event.
                _snoozeButton = FindViewById<Button>(Resource.Id.alert_snooze_button);
                _snoozeButton.Text = alarmActivity.SnoozeButtonText;
                _snoozeButton.Click += SnoozeAlarm;

                // Set the start button click event.
                _startButton = FindViewById<Button>(Resource.Id.alert_start_button);
                _startButton.Text = alarmActivity.StartButtonText;
                _startButton.Click += StartList;
            }
            catch (Exception ex)
            {
                Logger.Error($"Issue encountered with SetControlValues for AlarmnBaseActivity: {ex}");
            }
        }

        /// <summary>
        /// StartOnResume runs first so subclasses read their ID before ShouldAlertFire uses it. A
        /// stale or invalid alert finishes the screen without sound, and FinishOnResume is reached
        /// only for alerts that fire.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            StartOnResume();

            bool shouldAlertFire = ShouldAlertFire();

            if (!shouldAlertFire)
            {
                Finish();
                return;
            }
            FinishOnResume();

            bool useLoudAlarms = settingsService.GetBool("UseLoudAlarms", false);

            // Claims ownership of the shared player before deciding whether to start it, so a
            // later OnDestroy of an earlier screen leaves the sound alone.
            CurrentAlarm = this;
            // If another alarm's sound is still looping, it is reused rather than restarted; a
            // stopped or released player leads to a new one.
            if (_mediaPlayer == null || !_mediaPlayer.IsPlaying)
            {
                PlayAlarm(this, useLoudAlarms ? LoudAlarmResource : AlarmResource);
            }
        }

        /// <summary>
        /// Leaving the screen by any route ends the alarm: ownership is dropped only if this screen
        /// holds it, the wake lock is released and the activity finishes.
        /// </summary>
        protected override void OnStop()
        {
            Logger.Debug("OnStop called on alarm");
            if (CurrentAlarm == this)
            {
                CurrentAlarm = null;
            }
            ReleaseWakeLock();
            Finish();

            base.OnStop();
        }

        protected override void OnDestroy()
        {
            Logger.Debug("OnDestroy called on alarm");
            // The player is static and shared: it is stopped here unless a newer alarm has taken
            // it over, or the sound would go on after the screen is gone.
            if (CurrentAlarm == null || CurrentAlarm == this)
            {
                CurrentAlarm = null;
                StopAlarm();
            }

            // Only the time service built in SetupDependencies is stopped; the app's shared one
            // keeps running.
            if (!_isAppRunning)
            {
                timeService?.Stop();
            }

            // Detaches the handlers added in SetControlValues so the buttons do not keep this
            // activity referenced.
            _startButton.Click -= StartList;
            _snoozeButton.Click -= SnoozeAlarm;
            _cancelButton.Click -= CancelAlarm;

            Finish();
            base.OnDestroy();
        }

        /// <summary>
        /// Clearing CurrentAlarm first makes the owner check in OnDestroy pass, and that is where
        /// the sound is actually stopped.
        /// </summary>
        private void CancelAlarm(object sender, EventArgs e)
        {
            Logger.Info("Cancel clicked");
            CurrentAlarm = null;
            Finish();
        }

        /// <summary>
        /// Reschedule the checklist or timed log alert for 5 minutes later
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SnoozeAlarm(object sender, EventArgs e)
        {
            // Missing extras read as 0, so an intent without either ID falls through to the
            // failure log.
            Logger.Info("Snooze clicked");
            int listId = Intent.GetIntExtra("list_id", default);
            int timedLogId = Intent.GetIntExtra("timed_log_task_id", default);
            // While credentials are being swapped or refreshed the alarm just closes, without any
            // rescheduling.
            if (settingsService.PerformCredentialSwapAction || settingsService.PerformCredentialTokenRefreshAction || settingsService.IsCredentialRefreshing)
            {
                Logger.Info($"PerformCredentialSwapAction {settingsService.PerformCredentialSwapAction}, " +
                            $"PerformCredentialTokenRefreshAction {settingsService.PerformCredentialTokenRefreshAction} " +
                            $"IsCredentialRefreshing {settingsService.IsCredentialRefreshing} exiting SnoozeAlarm() method.");
                CurrentAlarm = null;
                Finish();
                return;
            }

            // The test ID -1 fails both checks, so a test alarm is never snoozed and only logs a
            // failure.
            if (listId > 0 || timedLogId > 0)
            {
                ISchedulable schedulable = null;
                // A checklist ID wins when both IDs are present; only one item is rescheduled.
                if (listId > 0)
                {
                    schedulable = checklistService.GetChecklist(listId);
                }
                else if (timedLogId > 0)
                {
                    schedulable = timedLogService.GetTimedLogTask(timedLogId);
                }

                if (schedulable != null)
                {
                    // For example, a snooze at 09:00 schedules the same item again for 09:05; an
                    // ID that no longer resolves to an item schedules nothing.
                    DateTime triggerDate = TimeHelper.Now.AddMinutes(5);
                    Logger.Info($"Scheduling ID {schedulable.Id} for {triggerDate}");
                    notificationService.Schedule(schedulable, triggerDate);
                }
            }
            else
            {
                Logger.Info($"Snooze failed for checklist ID {listId}");
            }

            CurrentAlarm = null;
            Finish();
        }

        /// <summary>
        /// Go to the checklist prompt
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void StartList(object sender, EventArgs e)
        {
            // The sound is stopped before anything else, so it ends even when the credential check
            // below exits early.
            CurrentAlarm = null;
            StopAlarm();
            int listId = Intent.GetIntExtra("list_id", default);
            int timedLogId = Intent.GetIntExtra("timed_log_task_id", default);
            Logger.Info($"{nameof(StartList)}() listId = {listId}");
            Logger.Info($"{nameof(StartList)}() timedLogId = {timedLogId}");
            if (settingsService.PerformCredentialSwapAction || settingsService.PerformCredentialTokenRefreshAction || settingsService.IsCredentialRefreshing)
            {
                Logger.Info($"PerformCredentialSwapAction {settingsService.PerformCredentialSwapAction}, " +
                            $"PerformCredentialTokenRefreshAction {settingsService.PerformCredentialTokenRefreshAction} " +
                            $"IsCredentialRefreshing {settingsService.IsCredentialRefreshing} exiting SnoozeAlarm() method.");
                Finish();
                return;
            }

            if (listId > 0 || timedLogId > 0)
            {
                // The extras are copied under the keys MainActivity reads, which differ from the
                // keys this alarm received.
                var intent = new Intent(this, typeof(MainActivity));
                if (listId > 0)
                {
                    intent.PutExtra("checklistId", listId);
                }

                if (timedLogId > 0)
                {
                    intent.PutExtra("timedLogId", timedLogId);
                }

                // ReorderToFront brings an existing MainActivity instance forward instead of
                // stacking a new one.
                intent.SetFlags(ActivityFlags.ReorderToFront);
                StartActivity(intent);

                // Tell App to schedule checklist to appear soon after app resume and show any linked timed logs after
                var app = (App)Xamarin.Forms.Application.Current;
                if (app == null)
                {
                    Logger.Info($"[{nameof(AlarmActivityBase)}] {nameof(Xamarin)}.{nameof(Xamarin.Forms)} {nameof(Xamarin.Forms.Application)}.{nameof(Xamarin.Forms.Application.Current)} is null - Activity started without app running.");
                }
                else
                {
                    Logger.Info($"[{nameof(AlarmActivityBase)}] {nameof(Xamarin)}.{nameof(Xamarin.Forms)} {nameof(Xamarin.Forms.Application)}.{nameof(Xamarin.Forms.Application.Current)} is NOT null - Activity started while app IS running.");
                    if (listId > 0)
                    {
                        Logger.Info($"[{nameof(AlarmActivityBase)}] Requesting to open checklist {listId} on {nameof(Xamarin.Forms.Application.Current)}");
                        app.OpenChecklistOnAppResume(listId);
                    }

                    if (timedLogId > 0)
                    {
                        Logger.Info($"[{nameof(AlarmActivityBase)}] Requesting to open timed log {timedLogId} on {nameof(Xamarin.Forms.Application.Current)}");
                        app.OpenTimedLogOnAppResume(timedLogId);
                    }
                }
            }

            Finish();
        }

        /// <summary>
        /// Returns early when the "SilenceAlarms" setting is on; otherwise builds a new looping
        /// player on the alarm audio stream at maximum volume.
        /// </summary>
        private void PlayAlarm(Context context, int alarmResourceId)
        {
            if (settingsService.GetBool("SilenceAlarms", false))
            {
                Logger.Info($"[{nameof(AlarmActivityBase)}] Alarm is silenced by dev settings!");
                return;
            }

            Logger.Info("[AlarmActivityBase] ALARM: Engaging Sound Alert");
            try
            {
                var notificationManager = (NotificationManager)context.GetSystemService(NotificationService);

                // Applies only above API 26. With policy access granted, Do Not Disturb is
                // switched off by allowing all interruptions; without it, the code only logs when
                // notifications are disabled.
                if ((int)Android.OS.Build.VERSION.SdkInt > 26)
                {
                    if (notificationManager.IsNotificationPolicyAccessGranted == false)
                    {
                        if (notificationManager.AreNotificationsEnabled() == false)
                        {
                            Logger.Info($"[{nameof(AlarmActivityBase)}] 'Do Not Disturb' mode is active - user will not receive alarms while this is active.");
                        }
                    }
                    else
                    {
                        notificationManager.SetInterruptionFilter(InterruptionFilter.All);
                    }
                }

                // Usage Alarm routes playback through the alarm stream, whose volume is raised
                // below, and the audibility-enforced flag asks the system not to mute it.
                _mediaPlayer = new MediaPlayer();
                _mediaPlayer.SetAudioAttributes(new AudioAttributes.Builder()
                    .SetContentType(AudioContentType.Music)
                    .SetUsage(AudioUsageKind.Alarm)
                    .SetFlags(AudioFlags.AudibilityEnforced)
                    .Build());

                bool useDefaultAlarms = settingsService.GetBool("UseDefaultAlarms", false);
                if (useDefaultAlarms)
                {
                    // With "UseDefaultAlarms" on, the device's default notification tone plays
                    // instead of the bundled resource.
                    Android.Net.Uri notification = RingtoneManager.GetDefaultUri(RingtoneType.Notification);
                    _mediaPlayer.SetDataSource(context, notification);
                }
                else
                {
                    // Builds an android.resource URI from the package name and the raw resource ID
                    // chosen in OnResume.
                    Android.Net.Uri uri = Android.Net.Uri.Parse($"android.resource://{PackageName}/{alarmResourceId}");
                    _mediaPlayer.SetDataSource(context, uri);
                }

                var audioManager = (AudioManager)context.GetSystemService(AudioService);
                // Flags 0 changes the volume without showing the system volume UI.
                audioManager.SetStreamVolume(Stream.Alarm, audioManager.GetStreamMaxVolume(Stream.Alarm), 0);
                // Looping keeps the sound going until StopAlarm; Prepare is synchronous and must
                // complete before Start.
                _mediaPlayer.Looping = true;
                _mediaPlayer.Prepare();
                _mediaPlayer.Start();
            }
            catch (Java.Lang.SecurityException secEx)
            {
                Logger.Error("Notification Policy Access Denied - Alarms cannot sound.");
                Logger.Debug($"MediaPlayer Failure: {secEx}");
            }
            catch (Android.OS.RemoteException remoteEx)
            {
                Logger.Error("Do Not Disturb Active! - Alert cannot sound.");
                Logger.Debug("MediaPlayer Failure: " + remoteEx);
            }
            catch (Exception ex)
            {
                Logger.Error("MediaPlayer Fail: " + ex);
            }
        }

        /// <summary>
        /// Safe to call more than once: the first call releases the player and sets it to null, and
        /// later calls return early. The null is what lets OnResume create a fresh player next
        /// time.
        /// </summary>
        private void StopAlarm()
        {
            if (_mediaPlayer == null)
            {
                return;
            }
            if (_mediaPlayer.IsPlaying)
            {
                Logger.Info("ALARM: Silencing Sound Alert");
                _mediaPlayer.Stop();
            }

            // Reset and Release free the native player; a released player cannot be used again.
            _mediaPlayer.Reset();
            _mediaPlayer.Release();
            _mediaPlayer = null;
        }

        private void AcquireWakeLock()
        {
            PowerManager power = (PowerManager)GetSystemService(PowerService);

            // The flags are distinct bits, so adding them equals OR-ing them: screen and CPU stay
            // fully on, acquiring turns the screen on, and release leaves the screen lit briefly.
            WakeLockFlags flags = (WakeLockFlags)((int)WakeLockFlags.Full +
                        (int)WakeLockFlags.AcquireCausesWakeup +
                        (int)WakeLockFlags.OnAfterRelease);

            WakeLock = power.NewWakeLock(flags, "BRIREVAN");

            // Not reference counted, so the single Release in ReleaseWakeLock undoes the acquire
            // even if it is called more than once.
            WakeLock.SetReferenceCounted(false);

            Logger.Info("Acquiring alarm WakeLock");

            WakeLock.Acquire();
        }

        /// <summary>
        /// Nulling the field makes repeated calls, such as a second OnStop, do nothing.
        /// </summary>
        private void ReleaseWakeLock()
        {
            if (WakeLock != null)
            {
                WakeLock.Release();
                WakeLock = null;
            }
        }

        /// <summary>
        /// Checked on every resume; false closes the screen without sound.
        /// </summary>
        protected abstract bool ShouldAlertFire();

        /// <summary>
        /// Implementations return the app's launch intent carrying the item ID, leaving out the
        /// test ID.
        /// </summary>
        protected abstract Intent GetStartIntent();
    }
}
