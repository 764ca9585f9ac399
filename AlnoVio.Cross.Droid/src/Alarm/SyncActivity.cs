/*
 * Shows a full-screen sync screen that wakes the device, appears over the lock screen and runs one
 * full data sync through ISyncService, closing itself when the sync ends. OnCreate gets the
 * service (from the app's locator when the Forms app is up, otherwise a new SyncService), sets
 * window flags, takes a wake lock and fills the layout. OnResume then calls Sync, which starts the
 * work at most once per instance. Finishing leads to OnStop, which brings MainActivity forward and
 * releases the wake lock; the static CurrentAlarm points at the live instance from OnCreate until
 * stop, destroy or cancel.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using AlnoVio.Core.Resources;
using AlnoVio.Core.Services;
using AlnoVio.Cross.Services;
using System;
using AlnoVio.Cross.Droid.BackgroundTasks;
using Logger = AlnoVio.Logging.Logger;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Helpers;
using System.Threading;
using Task = System.Threading.Tasks.Task;

namespace AlnoVio.Cross.Droid.Alarm
{
    /// <summary>
    /// NoHistory drops the activity from the back stack once it leaves the screen, and Exported =
    /// false keeps other apps from starting it.
    /// </summary>
    [Activity(Label = "RensaZa Alert", LaunchMode = Android.Content.PM.LaunchMode.SingleInstance,
        ParentActivity = typeof(MainActivity), Theme = "@style/MainTheme",
        NoHistory = true, Exported = false)]
    public class SyncActivity : Activity
    {
        private bool _isAppRunning;
        private IDeviceInfoService _deviceInfoService;
        private PowerManager.WakeLock WakeLock;
        /// <summary>
        /// Set once Sync launches the work; a later OnResume on the same instance then returns
        /// without starting a second sync or finishing the screen.
        /// </summary>
        private bool IsSyncStarted = false;
        
        private Button _cancelButton;

        int TimeOut = 2000;
        int SecondTryTimeout = 60000;
        
        private ISyncService _syncService;
        public static Activity CurrentAlarm { get; private set; }

        protected string IconKey => "refresh";
        protected string CancelButtonText => AppResources.SyncCloseButton;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            Logger.Info($"{GetType().Name}:OnCreate()");
            base.OnCreate(savedInstanceState);

            SetupDependencies();
            
            CurrentAlarm = this;

            // Must run before SetContentView; Android rejects window features requested after
            // content is added.
            RequestWindowFeature(WindowFeatures.NoTitle);

            // These flags let the screen come on and show over the keyguard, and keep it on while
            // the sync runs.
            Window.AddFlags(WindowManagerFlags.TurnScreenOn
                            | WindowManagerFlags.DismissKeyguard
                            | WindowManagerFlags.ShowWhenLocked
                            | WindowManagerFlags.KeepScreenOn);

            AcquireWakeLock();
            
            SetContentView(Resource.Layout.activity_sync);

            SetControlValues(this);
        }

        /// <summary>
        /// Reads IconKey and CancelButtonText from the passed instance. Any failure, such as a
        /// missing view or font asset, is logged and swallowed, so the screen may stay partly
        /// filled and _cancelButton may remain null.
        /// </summary>
        protected virtual void SetControlValues(SyncActivity syncActivity)
        {
            try
            {
                var mainIcon = (TextView)FindViewById(Resource.Id.sync_icon);
                Typeface iconFont = Android.Graphics.Typeface.CreateFromAsset(Assets, "MaterialIcons-Regular.ttf");
                mainIcon.Typeface = iconFont;
                // The Material Icons font renders a ligature name such as refresh as its glyph, so
                // this text shows as an icon.
                mainIcon.Text = syncActivity.IconKey;

                var syncText = (TextView) FindViewById(Resource.Id.sync_text);
                syncText.Text = string.Format("Full Data Sync In Progress!");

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
            // Application.Current is null when the process was started for this activity without
            // the Forms app being created, and then there is no container to resolve from.
            _isAppRunning = Xamarin.Forms.Application.Current != null;

            if (_isAppRunning)
            {
                Logger.Info($"App is running - resolving dependencies " +
                            $"from app's dependency container...");
                _syncService = ServiceLocator.Current.Resolve<ISyncService>();
            }
            else
            {
                Logger.Info($"App is NOT running - instantiating new " +
                            $"dependencies for {GetType().Name}...");
                _syncService = new SyncService();
            }
        }

        private void Sync()
        {
            // If this returns early before a sync started, the screen closes.
            if (IsSyncStarted || _syncService.IsSyncLocked || _syncService.IsFullSyncRunning)
            {
                Logger.Info($"{GetType().Name} Sync() - Started: {IsSyncStarted}, " +
                            $"Locked: {_syncService.IsSyncLocked}, Full Sync Running: {_syncService.IsFullSyncRunning}");
                // When this instance already started a sync, the running task's finally closes the
                // screen, so the method only returns here.
                if (!IsSyncStarted)
                {
                    Finish();
                }
                return;
            }

            // Set before the work is posted, so the guard above sees it on any later resume.
            IsSyncStarted = true;

            try
            {
                // The inner try covers the whole sync and its finally always closes the screen;
                // the outer catch only handles a failure of RunOnUiThread itself.
                RunOnUiThread(async () =>
                {
                    try
                    {
                        Logger.Info($"-------------------{GetType().Name} job started from {GetType().Name} at {TimeHelper.Now.ToString("t")}");
                        var result = await _syncService.Sync(default(CancellationToken), false);
                        Logger.Info($"-------------------{GetType().Name} job finished with result {result} from {GetType().Name} at {TimeHelper.Now.ToString("t")}");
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

            // Runs on every stop, whether after Finish or after leaving via Home. ClearTop,
            // ReorderToFront and SingleTop bring an existing MainActivity forward instead of
            // stacking a new one, and NoUserAction marks the switch as not started by the user.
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
            // Released at stop rather than at destroy, so the lock ends as soon as the screen is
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
            // user-activity timer at Release, so the screen stays lit a little longer.
            var flags = WakeLockFlags.Full |
                        WakeLockFlags.AcquireCausesWakeup |
                        WakeLockFlags.OnAfterRelease;

            WakeLock = pm.NewWakeLock(flags, "BRIREVAN_SYNC");
            // Not reference-counted, so the single Release in ReleaseWakeLock frees it however
            // many times Acquire ran.
            WakeLock.SetReferenceCounted(false);

            Logger.Info($"Acquiring {GetType().Name} WakeLock");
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
        /// thread, since views may only be touched there.
        /// </summary>
        private void EnableSyncCancel()
        {
            Logger.Info($"{GetType().Name}:EnableSyncCancel()");
            Task.Run(() =>
            {
                Logger.Info($"before:");
                System.Threading.Thread.Sleep(TimeOut);
                Logger.Info($"Timeout reached for Full Sync Alarm, enabling manual cancel button");
                Logger.Info($"after:");
                RunOnUiThread(() => { _cancelButton.Enabled = true; });
                Logger.Info($".... Cancel button enabled");
            });
        }

        /// <summary>
        /// Clears CurrentAlarm at once instead of waiting for OnStop; Finish then leads to OnStop,
        /// which relaunches MainActivity.
        /// </summary>
        private void CancelAlarm(object sender, EventArgs e)
        {
            Logger.Info($"User canceled {GetType().Name} full sync");
            CurrentAlarm = null;
            Finish();
        }
    }
}
