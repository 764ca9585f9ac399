/*
 * Hosts the Xamarin.Forms app on Android. OnCreate sets up the plugins, Firebase and broadcast
 * receivers, logs device state, loads an AndroidApp with ids from the launching intent, and then
 * asks for runtime and exact-alarm permissions. OnResume resets an expired auth token, shows a
 * one-time location disclosure, runs any pending credential refresh or swap, and shows a Google
 * Play services warning no more than once per 24 hours. Credential work is driven by flags in the
 * shared settings service, and a flag is cleared only once its AuthenticationActivity launch
 * happens in the foreground. The App can start the same credential path by raising
 * OnAuthenticationMigrationOrRefreshRequest.
 */
using System;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using System.IO;
using Android.Graphics;
using NativeMedia;
using Android.Provider;
using Android.Util;

using Environment = System.Environment;

using Plugin.CurrentActivity;
using LabelHtml.Forms.Plugin.Droid;
using Xamarin.Forms;
using Xamarin.Essentials;
using Acr.UserDialogs;

using ZXing.Net.Mobile.Forms.Android;
using AlnoVio.Cross.Services;
using AlnoVio.Cross.Droid.Helpers;
using Firebase;
using Firebase.Crashlytics;

using AlnoVio.Core.Services;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core;
using AlnoVio.Core.Helpers;
using FireEvents.Droid;
using FireEvents;
using System.Linq.Expressions;
using AlnoVio.Cross.Droid.Services;
using System.Threading.Tasks;
using AlnoVio.Cross.Droid.Alarm;
using AndroidX.Core.Content;
using AlnoVio.Logging;

namespace AlnoVio.Cross.Droid
{
	/// <summary>
	/// SingleTask keeps one instance of this activity in its task. Listing ScreenSize and
	/// Orientation under ConfigurationChanges means those changes don't recreate the activity.
	/// MainLauncher is false, so this is not the launcher entry point.
	/// </summary>
	[Activity(Label = "RensaZa", Icon = "@drawable/ic_launcher", Theme = "@style/MainTheme", MainLauncher = false, ConfigurationChanges = (ConfigChanges.ScreenSize | ConfigChanges.Orientation), LaunchMode = LaunchMode.SingleTask, ScreenOrientation = ScreenOrientation.Portrait)]
	public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
	{
		/// <summary>
		/// Requested together at startup. PermissionsGranted reports true only when every entry
		/// here is granted.
		/// </summary>
		private static string[] PERMISSIONS = {
			Android.Manifest.Permission.Bluetooth,
			Android.Manifest.Permission.BluetoothAdmin,
			Android.Manifest.Permission.BluetoothConnect,
			Android.Manifest.Permission.BluetoothScan,
			Android.Manifest.Permission.WriteExternalStorage,
			Android.Manifest.Permission.ReadExternalStorage,
			Android.Manifest.Permission.Camera,
			Android.Manifest.Permission.AccessNotificationPolicy,
			Android.Manifest.Permission.SystemAlertWindow,
			Android.Manifest.Permission.AccessWifiState,
			Android.Manifest.Permission.ChangeWifiState,
			Android.Manifest.Permission.AccessNetworkState,
			Android.Manifest.Permission.PostNotifications,
			Android.Manifest.Permission.NearbyWifiDevices
		};

		/// <summary>
		/// All three are requested together, but LocationPermissionGranted ignores the
		/// background-location entry.
		/// </summary>
		private static string[] LOCATION_PERMISSION = {
			Android.Manifest.Permission.AccessBackgroundLocation,
			Android.Manifest.Permission.AccessCoarseLocation,
			Android.Manifest.Permission.AccessFineLocation,
		};

		private static string[] ALARM_PERMISSIONS =
		{
			Android.Manifest.Permission.ScheduleExactAlarm
		};

		/// <summary>
		/// All three permission requests share this code, so OnRequestPermissionsResult cannot tell
		/// them apart by requestCode.
		/// </summary>
		public int REQUEST_IDENTIFIER = 1;

		/// <summary>
		/// Set at the start of a refresh or swap block in AuthenticationModification and cleared at
		/// its end, whatever the outcome.
		/// </summary>
		bool IsAuthorizing = false;
		/// <summary>
		/// Set before the location disclosure is shown, so the dialog appears at most once per
		/// activity instance.
		/// </summary>
		public bool LocationPrompted = false;
		private EventTrackerDroid et = new EventTrackerDroid();

		private event SynchronizationStarted OnSynchronizationStarted;
		private event SynchronizationCompleted OnSynchronizationCompleted;


        /// <summary>
        /// The layout resources must be set before base.OnCreate. Forms.Init must run before
        /// LoadApplication. Application.Current only becomes the AndroidApp after LoadApplication,
        /// which is why the event subscription comes last.
        /// </summary>
        protected override void OnCreate(Bundle bundle)
		{
			TabLayoutResource = Resource.Layout.Tabbar;
			ToolbarResource = Resource.Layout.Toolbar;

			base.OnCreate(bundle);

			// Initialize Xamarin Essentials
			Xamarin.Essentials.Platform.Init(this, bundle);

            // Initialize Native Media Plugin
            NativeMedia.Platform.Init(this, bundle);

            // Initialize the Firebase app
            FirebaseApp.InitializeApp(this);

            // Firebase Crashlytics
            FirebaseCrashlytics.Instance.SetCrashlyticsCollectionEnabled(true);
            // Checks for crash reports queued from earlier runs, then sends them on this start.
            FirebaseCrashlytics.Instance.CheckForUnsentReports();
            FirebaseCrashlytics.Instance.SendUnsentReports();

            // A missing extra yields 0. That value is passed on to AndroidApp unchanged.
            int checklistId = Intent.GetIntExtra("checklistId", 0);
			int timedLogId = Intent.GetIntExtra("timedLogId", 0);
			int messageId = Intent.GetIntExtra("messageId", 0);

			Log.Info("BRIREVAN",
				$"MainActivity OnCreate called " +
				$"- listId={checklistId} " +
				$"- timedLogID={timedLogId} " +
				$"- is bundle null? {bundle == null}");

			// Log the app version and release environment
			PackageInfo pInfo = PackageManager.GetPackageInfo(PackageName, 0);
			Logger.Info($"[MainActivity] APP STARTED - App version {pInfo.VersionName} ({pInfo.VersionCode})");

			var user = Android.OS.Process.MyUserHandle();
			UserManager userManager = (UserManager)GetSystemService(UserService);
			long serialNumberForUser = userManager.GetSerialNumberForUser(user);
			// The primary (system) user has serial number 0, so any other value means the app is
			// running under a secondary user or profile.
			bool isSystemUser = serialNumberForUser == 0;
			Logger.Info($"User serial number on device: {serialNumberForUser}");
			if (!isSystemUser)
			{
				Logger.Warn("NOT SYSTEM USER");
			}

			// Reads the global AutoTime setting. A value of 1 means on, and a missing setting
			// defaults to 0 and counts as off.
			bool autoTime = Settings.Global.GetInt(this.ContentResolver, Settings.Global.AutoTime, 0) == 1;
			if (autoTime)
			{
				Logger.Info("Automatic date and time is turned ON");
			}
			else
			{
				Logger.Warn("Automatic date and time is turned OFF");
			}

			Logger.Info($"MainActivity OnCreate() called - listId={checklistId} - timedLogID={timedLogId} - messageId={messageId}");

			CrossCurrentActivity.Current.Activity = this;
			HtmlLabelRenderer.Initialize();

			Xamarin.Forms.Forms.Init(this, bundle);
			// The lambda reads Forms.Context each time a dialog is shown, not once here.
			UserDialogs.Init(() => (Activity)Forms.Context);

			RegisterSystemBroadcastReceiver();
            RegisterAlarmPermissionReceiver();

			ZXing.Net.Mobile.Forms.Android.Platform.Init();

			// The managed id of the current thread is passed as the App identifier, along with the
			// intent ids.
			LoadApplication(new AndroidApp(Environment.CurrentManagedThreadId, checklistId, timedLogId, messageId));

            Logger.Info($"MainActivity OnCreate() called - bundle is null={bundle == null}");

            // The runtime request is made only if at least one entry of PERMISSIONS is missing.
            if (!PermissionsGranted)
            {
                RequestPermissions();
            }

            if (AlarmPermissionGranted == false)
            {
                RequestAlarmPermissions();
            }

            // RequestAlarmPermissions returns before the user answers, so this re-check still sees
            // the old state. On API 33 and up, when CanScheduleExactAlarms is false, the user is
            // sent to the system settings screen for exact alarms.
            if (!AlarmPermissionGranted)
            {
                AlarmManager am = (AlarmManager)GetSystemService(Context.AlarmService);
                if ((int)Android.OS.Build.VERSION.SdkInt >= 33 && am != null && !am.CanScheduleExactAlarms())
                {
                    Logger.Warn("Permission for SCHEDULE_EXACT_ALARM not yet enabled... pushing to user");
                    //Alert the user permissions not set.  And try again.
                    MainThread.BeginInvokeOnMainThread(async () => {
                        IDialogService dlgSrv = ServiceLocator.Current.Resolve<IDialogService>();
                        // Only the OK button returns true. "Continue" acts as the cancel button
                        // and leaves the setting unchanged.
                        bool afirm =   dlgSrv != null ? await dlgSrv.DisplayConfirmAsync(
                                      "RensaZa requires 'Allow Alarms & Reminders' to be enabled to send list notifications",
                                      "Alarms and Reminders!",
                                      Core.Resources.AppResources.OkButtonLabel,
                                      "Continue") : false;

                        if (afirm)
                        {
                            Intent sched_alarm_act = new Intent("android.settings.REQUEST_SCHEDULE_EXACT_ALARM");
                            // The "package:" URI points the settings screen at this app's own
                            // entry.
                            Android.Net.Uri uri = Android.Net.Uri.Parse("package:" + Android.App.Application.Context.ApplicationInfo.PackageName);
                            sched_alarm_act.SetData(uri);
                            this.StartActivity(sched_alarm_act);
                        }
                    });
                }
            }

            // Notification channels are created on every OnCreate, with false passed as the
            // argument.
            INotificationService notifications = ServiceLocator.Current.Resolve<INotificationService>() as INotificationService;
            notifications.CreateNotificationChannels(false);

            var settingsService = App.Resolve<ISettingsService>() as ISettingsService;
            // These in-progress flags are cleared on every create, so a flag left set by an
            // earlier session doesn't carry into this one.
            settingsService?.AddOrUpdate("ChecklistCreationInProgress", (bool?)false);
            settingsService?.AddOrUpdate("ChecklistUpkeepInProgress", (bool?)false);
            settingsService?.AddOrUpdate("ChecklsitOpenRequestInProgress", false);

            var app = Xamarin.Forms.Application.Current as App;
            // This is how the shared App starts AuthenticationModification from outside the
            // activity lifecycle.
            app.OnAuthenticationMigrationOrRefreshRequest += App_AuthenticationMigrationOrRefreshRequest;
		}

		public void App_AuthenticationMigrationOrRefreshRequest()
		{
			AuthenticationModification();
		}

		/// <summary>
		/// Fills a RunningAppProcessInfo for this process. Any importance other than Foreground
		/// counts as background, including the Visible state.
		/// </summary>
		private bool IsApplicationInTheBackground()
		{
			bool result = false;
			ActivityManager.RunningAppProcessInfo info = new ActivityManager.RunningAppProcessInfo();
			ActivityManager.GetMyMemoryState(info);
			result = info.Importance != ActivityManager.RunningAppProcessInfo.ImportanceForeground;
			return result;
		}

		/// <summary>
		/// Works in three stages, in order: a pending credential refresh, then a one-time sync,
		/// then a pending credential swap. It is async void, so callers don't wait for it. A stage
		/// whose data is missing, or whose launch is skipped because the app is in the background,
		/// leaves its Perform flag set, so a later OnResume or App event tries again.
		/// </summary>
		private async void AuthenticationModification()
		{
			IDialogService dialogService = ServiceLocator.Current.Resolve<IDialogService>();
			ISettingsService settingsService = ServiceLocator.Current.Settings;

			// If for some reason credential state is being changed in the background, as a
			// successful refresh token response, perform that action here.
			if (settingsService.PerformCredentialTokenRefreshAction && !IsAuthorizing)
			{
				IsAuthorizing = true;
				Logger.Info("[MainActivity] Starting authentication reset from OnResume()");
				string authToken = settingsService.CredentialTokenRefresh?.AuthToken;
				string refreshToken = settingsService.CredentialTokenRefresh?.RefreshToken;
				// The account name comes from the refresh object, then from the
				// "AccountNameRefresh" setting, then falls back to empty.
				string acctName = settingsService.CredentialTokenRefresh?.AccountName ?? settingsService.GetString("AccountNameRefresh", string.Empty);
				// The account name is joined into the analytics event id itself, with no separate
				// parameter.
				et.SendEvent("Refreshing credentials for account: " + acctName);

				if (!string.IsNullOrEmpty(authToken) && !string.IsNullOrEmpty(refreshToken))
				{
					var activity = Forms.Context as Android.App.Activity;
					var cls = typeof(AuthenticationActivity);
					Intent intent = new Intent(activity, cls);
					// ClearTop and SingleTop reuse an existing AuthenticationActivity, dropping
					// whatever sits above it, instead of stacking a new copy. NewTask allows the
					// start from the Forms context.
					ActivityFlags flags = ActivityFlags.ClearTop | ActivityFlags.SingleTop | ActivityFlags.NewTask | ActivityFlags.NoUserAction | ActivityFlags.FromBackground;
					intent.SetFlags(flags);
					intent.PutExtra("background_auth_token", authToken);
					intent.PutExtra("background_refresh_token", refreshToken);
					intent.PutExtra("background_account_name", acctName);

					if (!string.IsNullOrEmpty(acctName))
					{
						// AccountName is stored before the foreground check, so it is saved even
						// when the launch is put off.
						settingsService.AddOrUpdate("AccountName", acctName);
					}
					

					// Only a foreground launch marks the refresh as running and clears the pending
					// flag. In the background, both stay as they are.
					if (!IsApplicationInTheBackground())
					{
						settingsService.IsCredentialRefreshing = true;
						settingsService.PerformCredentialTokenRefreshAction = false;
						activity.StartActivity(intent);
					}
					else
					{
						Logger.Info("[MainActivity] Unable to perform credential refresh. Application is in the backgrond.");
					}


					Logger.Info("[MainActivity] Finished authentication reset from OnResume()");
				}
				else
				{
					Logger.Info("[MainActivity] Unable to perform a authentication reset! The user token or refresh token is null or empty.");
				}

				// Cleared whether or not AuthenticationActivity was started.
				IsAuthorizing = false;
			}

			// If it's a OneTime refresh and the app is already running, sync immediatley.
			// This will happen when calling refresh credential for other environments.
			var settings = ServiceLocator.Current.Resolve<ISettingsService>() as ISettingsService;
			bool isOneTimeRefresh = settings.GetBool("OneTimeEntryRefresh", false);
			if (isOneTimeRefresh)
			{
				// The flag is cleared before the sync is awaited, so a repeat call made while
				// syncing doesn't start a second one-time sync.
				settings.AddOrUpdate("OneTimeEntryRefresh", false);
				await SyncOnRefresh();
			}

			// The refresh block has already cleared IsAuthorizing, so a pending swap can run in
			// the same call right after a refresh launch.
			if (settingsService.PerformCredentialSwapAction && !IsAuthorizing)
			{
				IsAuthorizing = true;
				Logger.Info("Starting credential swap from OnResume()");

				string inviteCode = settingsService.CredentialSwapInviteCode;
				string acctName = settingsService.CredentialSwapAccount;
				// Both the invite code and the account are required. If either is missing, the
				// values are logged and PerformCredentialSwapAction stays set.
				if (!string.IsNullOrEmpty(inviteCode) && !string.IsNullOrEmpty(acctName))
				{
					var activity = Forms.Context as Android.App.Activity;
					var cls = typeof(AuthenticationActivity);
					Intent intent = new Intent(activity, cls);
					ActivityFlags flags = ActivityFlags.ClearTop | ActivityFlags.SingleTop | ActivityFlags.NewTask | ActivityFlags.NoUserAction | ActivityFlags.FromBackground;
					intent.SetFlags(flags);
					intent.PutExtra("background_invite_code", inviteCode);
					intent.PutExtra("background_account_name", acctName);

					if (!IsApplicationInTheBackground())
					{
						settingsService.IsCredentialRefreshing = true;
						settingsService.PerformCredentialSwapAction = false;
						activity.StartActivity(intent);
					}
					else
					{
						Logger.Info("Unable to perform migration. Application is in the backgrond.");
					}

					Logger.Info("Finished credential swap from OnResume()");
				}
				else
				{
					Logger.Info($"Unable to perform a account credential change! Invite code or account is null or empty. InviteCode: {inviteCode}, Account: {acctName}");
				}

				IsAuthorizing = false;
			}
		}

		/// <summary>
		/// Skips the sync when the App reports it is already syncing. Otherwise it shows a loading
		/// dialog, awaits the sync, logs any exception, and always hides the dialog. The result is
		/// true in every case.
		/// </summary>
		private async Task<bool> SyncOnRefresh()
		{
			IMaintenanceService maintenanceService = ServiceLocator.Current.Resolve<IMaintenanceService>();
			IDialogService dialogService = ServiceLocator.Current.Resolve<IDialogService>();

			bool IsSyncing = ((App)Xamarin.Forms.Application.Current).IsSyncing;
			if (!IsSyncing)
			{
				try
				{
					dialogService?.ShowLoading(Core.Resources.AppResources.Syncing);
					var syncService = ServiceLocator.Current.Resolve<ISyncService>();
					// If ISyncService doesn't resolve, awaiting the null task throws
					// NullReferenceException, and the catch below logs it.
					await syncService?.Sync();
				}
				catch (Exception ex)
				{
					Logger.Error($"Issue encountered attempting to sync data: {ex}");
				}
				finally
				{
					dialogService?.HideLoading();
				}
			}
			else
			{
				Logger.Warn("NotificationService.iOS::SyncOnRefresh() - AlreadySyncing, skipping...");
			}

			return true;
		}

		/// <summary>
		/// async void. The steps run in this order: hide any loading dialog, reset an expired
		/// token, show the location disclosure, run AuthenticationModification, deactivate unpaired
		/// probes, then show the Play services warning.
		/// </summary>
		protected async override void OnResume()
		{
			base.OnResume();

			IDialogService dialogService = ServiceLocator.Current.Resolve<IDialogService>();
			IAuthenticationService authService = ServiceLocator.Current.Resolve<IAuthenticationService>();
			ISettingsService settingsService = ServiceLocator.Current.Settings;

			IJwtService jwtService = new JwtService();
			try
			{
				dialogService?.HideLoading();
				Logger.Info("[MainActivity] Attempting a token reset OnResume()");
				var authToken = settingsService.GetString("AuthToken", null);
				var refreshToken = settingsService.GetString("RefreshToken", null);

				if (!string.IsNullOrEmpty(authToken) && !string.IsNullOrEmpty(refreshToken))
				{
					Logger.Info("Auth Token Expiration Retrieval ...");
					System.DateTime currentTimeUTC = System.DateTime.UtcNow;
					// The expiry is treated as UTC and compared with the current UTC time. A reset
					// happens only once the token has already expired. For example, with expiry
					// 10:00 UTC, a resume at 10:05 calls ResetToken, while a resume at 09:59 does
					// nothing.
					var newAuthToken = jwtService.GetExpirationTimestamp(authToken);
					Logger.Info($"New Auth Exp (utc): {newAuthToken}, local: {newAuthToken.ToLocalTime()}, current time (utc): {currentTimeUTC}");
					if (newAuthToken < currentTimeUTC)
					{
						Logger.Info($"Current Time: ({currentTimeUTC.ToLocalTime()}) \n AuthExpiry: ({newAuthToken.ToLocalTime()})");
						await authService.ResetToken(authToken, refreshToken, false);
						Logger.Info("Completed Token Refresh OnResume()");
					}
				}
				else
				{
					Logger.Info("[MainActivity] Tokens are not found: AuthToken empty: (" + string.IsNullOrEmpty(authToken) + ") - RefreshToken empty: (" + string.IsNullOrEmpty(refreshToken) + ")");
				}
			}
			catch (Exception ex)
			{
				// A failure here is only logged, so the rest of OnResume still runs.
				Logger.Error($"[MainActivity] Issue Encountered While Refreshing Tokens -> {ex}");
			}

			if (!LocationPrompted && !LocationPermissionGranted)
			{
				// Set before showing the dialog. The dialog has only a positive button and the
				// builder's default cancel behavior, so if the user backs out of it, no request is
				// made until a new activity instance.
				LocationPrompted = true;

				Android.App.AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(this);
				builder.SetTitle(Core.Resources.AppResources.LocationDisclosure);
				builder.SetMessage(String.Format(Core.Resources.AppResources.LocationDisclosureMessage));
				builder.SetPositiveButton(Core.Resources.AppResources.OkButtonLabel, (EventHandler<global::Android.Content.DialogClickEventArgs>)delegate
				{
					// Requests all three location permissions under the shared request code.
					RequestLocationPermission();
					return;
				});
				Android.App.AlertDialog alert11 = builder.Create();
				alert11.Show();
			}

			// Not awaited. It runs up to its first await, and then OnResume carries on.
			AuthenticationModification();


			//To push unpaired probes back to Walk Mode when user comes back into the app-----------
			var bleService = ServiceLocator.Current.Resolve<IBluetoothService>() as AndroidBluetoothService;
			if (bleService != null)
			{
				bleService.DeactivateUnpairedProbes();
			}
			//To push unpaired probes back to Walk Mode when user comes back into the app-----------

            if (!GoogleApiHelper.IsGooglePlayServicesAvailable())
            {
                //Eliminate the spamming of the Goole API warning...where for every app adjustment to the background~~~
                DateTime lastWarningDateTime = settingsService.GetDateTime("LastGoogleApiAlertDateTime", DateTime.MinValue);
                DateTime now = TimeHelper.UtcNow;
                // Duration makes the gap absolute, so a stored time more than 24 hours in the
                // future also triggers the warning. DateTime.MinValue as the default means the
                // first check always shows it. For example, a warning at 08:00 yesterday and a
                // check at 09:00 today gives 25 hours, so it shows; a check at 07:00 today gives
                // 23 hours, so it doesn't.
                var diff = now.Subtract(lastWarningDateTime);
                diff = diff.Duration();
                if (diff.TotalHours > 24)
                {
                    //Not available? or user turned off in the device under app settings.
                    dialogService.DisplayAlertAsync(Core.Resources.AppResources.GoogleApiWarning, null, Core.Resources.AppResources.OkButtonLabel);

                    ServiceLocator.Current.Settings.AddOrUpdate("LastGoogleApiAlertDateTime", TimeHelper.UtcNow);
                }
            }
        }

		/// <summary>
		/// Registers one receiver at run time for power, screen, airplane-mode, battery and time
		/// broadcasts. The idle and power-save actions are added only on API 23 (M) and later.
		/// </summary>
		private void RegisterSystemBroadcastReceiver()
		{
			Logger.Info("Registering for system intent broadcasts...");
			var filter = new IntentFilter();
			filter.AddAction(Intent.ActionShutdown);
			filter.AddAction(Intent.ActionAirplaneModeChanged);
			filter.AddAction(Intent.ActionPowerConnected);
			filter.AddAction(Intent.ActionPowerDisconnected);
			filter.AddAction(Intent.ActionScreenOn);
			filter.AddAction(Intent.ActionScreenOff);
			filter.AddAction(Intent.ActionBatteryLow);
			filter.AddAction(Intent.ActionTimeChanged);
			filter.AddAction(Intent.ActionTimezoneChanged);

            Logger.Info($"Android.OS.Build.VERSION: {Android.OS.Build.VERSION.SdkInt}");
            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.M)
			{
                Logger.Info("Registering for ActionDeviceIdleModeChanged and ActionPowerSaveModeChanged");
                filter.AddAction(PowerManager.ActionDeviceIdleModeChanged);
				filter.AddAction(PowerManager.ActionPowerSaveModeChanged);
			}

			var receiver = new SystemBroadcastReceiver();
			RegisterReceiver(receiver, filter);
		}

		/// <summary>
		/// The exact-alarm state action is added only on API 33 (Tiramisu) and later. On older
		/// versions the receiver is registered with an empty filter.
		/// </summary>
		private void RegisterAlarmPermissionReceiver()
		{
			Logger.Info("Registering for Alarm Permission broadcasts...");
			var filter = new IntentFilter();

			Logger.Info($"Android.OS.Build.VERSION: {Android.OS.Build.VERSION.SdkInt}");
			if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.Tiramisu)
			{
				filter.AddAction(AlarmManager.ActionScheduleExactAlarmPermissionStateChanged);
			}

			var receiver = new AlarmPermissionBroadcastReceiver();
			RegisterReceiver(receiver, filter);
		}

		/// <summary>
		/// True only when every entry in PERMISSIONS is granted. The loop checks all entries, but
		/// one denial is enough to make it false.
		/// </summary>
		public bool PermissionsGranted
		{
			get
			{
				bool hasAccessToPermissions = true;
				foreach (var permission in PERMISSIONS)
				{
					if (AndroidX.Core.Content.ContextCompat.CheckSelfPermission(this, permission) != Permission.Granted)
					{
						hasAccessToPermissions = false;
					}
				}

				return hasAccessToPermissions;
			}
		}

		/// <summary>
		/// Checks ScheduleExactAlarm through CheckSelfPermission and returns true only when the
		/// result is Granted.
		/// </summary>
		public bool AlarmPermissionGranted
		{
			get
			{
				bool ret = false;

				if (AndroidX.Core.Content.ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.ScheduleExactAlarm) == Permission.Granted)
				{
					// You can use the API that requires the permission.
					ret = true;
				}
				else
				{
					ret = false;
				}

				return ret;
			}
		}

		/// <summary>
		/// Coarse and fine location must both be granted, and background location is skipped. For
		/// example, coarse and fine granted with background denied gives true; fine denied gives
		/// false.
		/// </summary>
		public bool LocationPermissionGranted
		{
			get
			{
				bool HasAccesToPermissions = true;
				foreach (var permission in LOCATION_PERMISSION)
				{
					if (AndroidX.Core.Content.ContextCompat.CheckSelfPermission(this, permission) != Permission.Granted)
					{
						if (permission != Android.Manifest.Permission.AccessBackgroundLocation)
							HasAccesToPermissions = false;
					}
				}

				return HasAccesToPermissions;
			}
		}

		public void RequestLocationPermission()
		{
			// Asynchronous. The user's answer arrives later in OnRequestPermissionsResult.
			base.RequestPermissions(LOCATION_PERMISSION, REQUEST_IDENTIFIER);
		}

		public void RequestPermissions()
		{
			base.RequestPermissions(PERMISSIONS, REQUEST_IDENTIFIER);
		}

		public void RequestAlarmPermissions()
		{
			base.RequestPermissions(ALARM_PERMISSIONS, REQUEST_IDENTIFIER);
		}

		/// <summary>
		/// If WriteExternalStorage is among the requested permissions, Essentials receives a
		/// one-element array holding Granted in place of the real results. The base class always
		/// receives the real grantResults.
		/// </summary>
		public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
		{
			if (permissions.ToList().Where(x => x == Android.Manifest.Permission.WriteExternalStorage).Any())
			{
				Permission[] grandResultsOverwrite = { Permission.Granted };
				Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grandResultsOverwrite);
			}
			else
			{
				Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
			}

			base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
			if (requestCode == REQUEST_IDENTIFIER)
			{
				var ok = grantResults.Length > 0;
				foreach (var grant in grantResults)
				{
					if (grant != Permission.Granted)
					{
						ok = false;
						break;
					}
				}
			}
		}

		protected override void OnActivityResult(int requestCode, Android.App.Result resultCode, Intent intent)
		{
			//Fix for Native Media 1.10
			if (NativeMedia.Platform.CheckCanProcessResult(requestCode, resultCode, intent))
			{
				// NativeMedia handles only the results it recognizes. The base handler runs for
				// every result.
				NativeMedia.Platform.OnActivityResult(requestCode, resultCode, intent);
			}
			base.OnActivityResult(requestCode, resultCode, intent);
		}

		public override void OnBackPressed()
		{
			// The base is not called, so Back doesn't finish this activity. The whole task is
			// moved behind other apps and the activity stays alive.
			MoveTaskToBack(true);
		}
	}
}
