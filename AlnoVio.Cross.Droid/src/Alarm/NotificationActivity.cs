/*
 * Shows a full-screen alert for a notification, able to appear over the lock screen. On creation
 * the activity stores itself in a static slot, sets window flags to wake and unlock the display,
 * takes a full wake lock, and fills its layout from the "notification_title" and
 * "notification_body" intent extras. The cancel button removes the system notification that
 * launched it, matched by tag and group id, and then finishes. When the activity stops, it brings
 * MainActivity to the front, clears the static slot and releases the wake lock that OnCreate
 * acquired.
 */
using Android.App;
using Android.Content;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Resources;
using AlnoVio.Core.Services;
using AlnoVio.Cross.Droid.Services;
using AlnoVio.Cross.Services;
using AlnoVio.Logging;
using System;
using Android.Graphics;
using Xamarin.Forms;
using AlnoVio.Core.Data;
using PCLStorage;

using ApiClient = AlnoVio.Core.Services.ApiClient;
using Button = Android.Widget.Button;
using AlnoVio.Core;
using Xamarin.Essentials;

namespace AlnoVio.Cross.Droid.Alarm
{
    [Activity(Label = "RensaZa Alert",
              LaunchMode = Android.Content.PM.LaunchMode.SingleTop,
              ParentActivity = typeof(MainActivity),
              Theme = "@style/MainTheme",
              NoHistory = true,
              Exported = false)]
    public class NotificationActivity : Activity
    {
        /// <summary>
        /// Points to the alert currently on screen. OnCreate sets it; OnStop, OnDestroy and
        /// CancelAlarm each reset it to null.
        /// </summary>
        public static Activity CurrentAlarm { get; private set; }

        bool _isAppRunning;

        IDeviceInfoService _deviceInfoService;

        PowerManager.WakeLock WakeLock;
        bool IsSyncStarted;

        /// <summary>
        /// Glyph name written into the icon view; SetControlValues draws it with the Material Icons
        /// font, so the word appears as an icon.
        /// </summary>
        protected string IconKey
        {
            get
            {
                return "warning";
            }
        }

        protected string CancelButtonText
        {
            get
            {
                return AppResources.SyncCloseButton;
            }
        }

        Button _cancelButton;
        ISyncService _syncService;
        ISettingsService _settingsService;
        IAuthenticationService _authService;
        Android.App.NotificationManager notificationManager;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            Logger.Info("NotificationActivity:OnCreate()");
            base.OnCreate(savedInstanceState);

            SetupDependencies();

            CurrentAlarm = this;
            // Android only accepts a window feature request before content is added, so this has
            // to come before SetContentView.
            RequestWindowFeature(WindowFeatures.NoTitle);
            Window.AddFlags(
                WindowManagerFlags.DismissKeyguard |
                WindowManagerFlags.KeepScreenOn |
                WindowManagerFlags.ShowWhenLocked |
                WindowManagerFlags.TurnScreenOn);
            AcquireWakeLock();

            SetContentView(Droid.Resource.Layout.AlarmLayout);
            SetControlValues(this);
        }

        private void SetupDependencies()
        {
            Logger.Info("Setting up dependencies for NotificationActivity...");
            // True when the Xamarin.Forms application object already exists in this process.
            _isAppRunning = Xamarin.Forms.Application.Current != null;
            notificationManager = (Android.App.NotificationManager)GetSystemService(NotificationService);
        }

        protected override void OnResume()
        {
            base.OnResume();
            Logger.Info("NotificationActivity:OnResume()");
        }

        protected override void OnPause()
		{
            base.OnPause();
            Logger.Info("NotificationActivity:OnPause()");
        }

        /// <summary>
        /// Any exception is logged and swallowed. A missing view can therefore leave the screen
        /// half filled and the cancel button without a handler.
        /// </summary>
        protected virtual void SetControlValues(NotificationActivity notificationActivity)
        {
            try
            {
                var icon = FindViewById<TextView>(Droid.Resource.Id.alarmIcon);
                var typeface = Typeface.CreateFromAsset(Assets, "MaterialIcons-Regular.ttf");
                icon.Typeface = typeface;
                icon.Text = notificationActivity.IconKey;
                string title = notificationActivity.Intent.GetStringExtra("notification_title");
                string body = notificationActivity.Intent.GetStringExtra("notification_body");
                // An empty body is replaced with a generic alert text. A title is then prefixed:
                // title "Freezer" and body "Temp high" give "Freezer - Temp high".
                if (string.IsNullOrEmpty(body))
                {
                    body = "Sensor Alert! : Refer to Banner Message Above or Check Your Dashboard For More Information!";
                }
                if (!string.IsNullOrEmpty(title))
                {
                    body = title + " - " + body;
                }
                var message = FindViewById<TextView>(Droid.Resource.Id.alarmMessage);
                message.Text = body;

                _cancelButton = FindViewById<Button>(Droid.Resource.Id.alarmCancelButton);
                _cancelButton.Text = notificationActivity.CancelButtonText;
                // SetControlValues runs once per OnCreate, so each instance gets a single Click
                // handler.
                _cancelButton.Click += CancelAlarm;
                _cancelButton.Enabled = true;
            }

            catch (Exception ex)
            {
                Logger.Error($"Issue encountered when Setting ControlValues on NotificationActivity: {ex}");
            }
        }

        protected override void OnStop()
        {
            Logger.Debug("NotificationActivity:OnStop()");
            // NewTask with ClearTop and SingleTop reuses a MainActivity already in its task
            // instead of stacking a new one. ReorderToFront brings that activity forward.
            var activityFlags = ActivityFlags.FromBackground |
                                ActivityFlags.ReorderToFront |
                                ActivityFlags.NoUserAction |
                                ActivityFlags.SingleTop |
                                ActivityFlags.ClearTop |
                                ActivityFlags.NewTask;
            var intent = new Android.Content.Intent(this, typeof(MainActivity));
            intent.SetFlags(activityFlags);

            StartActivity(intent);
            CurrentAlarm = null;
            ReleaseWakeLock();
            base.OnStop();
            Finish();
            ReleaseInstance();
        }

        protected override void OnDestroy()
        {
            Logger.Debug("NotificationActivity:OnDestroy()");
            CurrentAlarm = null;
            base.OnDestroy();
            Finish();
            ReleaseInstance();
        }

        #region WakeLock management

        /// <summary>
        /// A full wake lock with AcquireCausesWakeup turns the screen on as soon as it is acquired.
        /// OnAfterRelease keeps the screen lit briefly after release.
        /// </summary>
        void AcquireWakeLock()
        {
            var pm = (PowerManager)GetSystemService(Context.PowerService);
            var wakeLockFlags = WakeLockFlags.Full | WakeLockFlags.AcquireCausesWakeup | WakeLockFlags.OnAfterRelease;
            WakeLock = pm.NewWakeLock(wakeLockFlags, "BRIREVAN_NOTIFICATION");
            // Without reference counting, one Release call ends the lock no matter how many times
            // Acquire ran.
            WakeLock.SetReferenceCounted(false);

            Logger.Info("Acquiring NotificationActivity WakeLock");
            WakeLock.Acquire();
        }

        void ReleaseWakeLock()
        {
            // The null check makes release idempotent, so repeated stop paths do nothing after the
            // first.
            if (WakeLock != null)
            {
                Logger.Info("Releasing NotificationActivity WakeLock");
                WakeLock.Release();
                WakeLock = null;
            }
        }
        #endregion

        /// <summary>
        /// Both extras can be absent: the group id then defaults to 0 and the tag is null. A failed
        /// cancel is only logged and the activity still finishes. Finishing leads to OnStop, which
        /// releases the wake lock and brings MainActivity forward.
        /// </summary>
        private void CancelAlarm(object sender, EventArgs e)
        {
            int groupId = Intent?.GetIntExtra("notification_group_id", 0) ?? 0;
            string tag = Intent?.GetStringExtra("notification_tag");
            try
            {
                notificationManager.Cancel(tag, groupId);
            }catch(Exception ex)
            {
                Logger.Error(ex.Message);
            }
            Logger.Info("User canceled NotificationActivity full sync");

            CurrentAlarm = null;
            Finish();
            ReleaseInstance();
        }
    }
}
