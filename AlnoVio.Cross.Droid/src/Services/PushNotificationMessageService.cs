/*
 * Receives Firebase Cloud Messaging data messages as an exported Android service and turns them
 * into local notifications. OnMessageReceived classifies each payload by its data keys and passes
 * title, body and data to PushNotificationRegistrationProcess to build a message. It then builds a
 * full graph of app services by hand in Initialize and schedules the result through the newly
 * created NotificationService. ShowNotification separately builds and posts a high-priority,
 * insistent notification whose channel id depends on settings. ProcessIncommingMessage forwards a
 * message to the shared scheduling process.
 */
using System;
using AndroidX.Core.App;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Media;
using AlnoVio.Cross.Services;
using Firebase.Messaging;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Models.PushNotification;
using AlnoVio.Core.Services;
using AlnoVio.Logging;
using AlnoVio.Core.Data;
using AlnoVio.Cross.Droid.Controls;

namespace AlnoVio.Cross.Droid.Services
{
    /// <summary>
    /// The MESSAGING_EVENT intent filter is what makes Android route incoming FCM messages to this
    /// service.
    /// </summary>
    [Service(Exported = true), IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
	public class PushNotificationMessageService : FirebaseMessagingService, IPushNotificationMessagingService
	{

		#region Implementations

		// These fields are filled only by Initialize and stay null until the first message that
		// survives validation.
		ISyncService syncService;
		ISettingsService settingsService;
		IAuthenticationService authService;
		IPushNotificationRegistrationService pnRegistration;
		INotificationService notificationService;
		IApiDataService dataService;
		IMaintenanceService maintenanceService;
		ITimeService timeService;
		ICustomerTaskResponseService customerTaskResponseService;
		IMessageService customerMessageService;

		#endregion
		public override void OnMessageReceived(RemoteMessage message)
		{
			Logger.Info("[PushNotificationMessagingService] ***** OnMessageReceived()...");

			if (message == null)
			{
				Logger.Info("OnMessageReceived RemoteMessage is null returning.");
				return;
			}

			base.OnMessageReceived(message);

			// Classification example: data holding response_required gives topic "message";
			// alert_id gives "alert"; with both keys, "alert" wins because it is checked second;
			// with neither, the topic stays "unknown".
			var hasMsgId = message.Data.ContainsKey("response_required");
			var hasAlertId = message.Data.ContainsKey("alert_id");
			var topic = "unknown";
			if (hasMsgId)
				topic = "message";
			if (hasAlertId)
				topic = "alert";

			Logger.Info($"[PushNotificationMessagingService] Received Notification Message Topic: {topic}");

			if (!string.IsNullOrEmpty(topic) && topic.EndsWith("system"))
			{
				Logger.Info($"[PushNotificationMessagingService] Discarding message from system topic: {topic}. Must provide token for single device.");
				return;
			}
			string title = null;
			string content = null;
			// TryGetValue leaves title or content null when the key is absent.
			message.Data.TryGetValue("title", out title);
			message.Data.TryGetValue("body", out content);

			// A null result means the payload could not be turned into a message, so it is dropped
			// before any services are built.
			var brirevanMessage = PushNotificationRegistrationProcess.OnMessageReceived(topic, title, content, message.Data);

			if (brirevanMessage == null)
			{
				Logger.Error("[PushNotificationMessagingService] Unable to process message. The message is invalid.");
				return;
			}

			Logger.Info("[PushNotificationMessagingService] The NotificationSerivce is not initialized. Setting up dependencies then scheduling a message");
		    // Initialize contains no await, so it runs to completion before the next line, and
		    // notificationService is already set when scheduling starts; each call creates a fresh
		    // set of service instances.
		    Initialize();

			Logger.Info($"[PushNotificationMessagingService] After initialization..... Sending notification now! Is Message: {hasMsgId}");
			// A payload with response_required is scheduled as a message even if it also carries
			// alert_id; alerts and unknown topics go through ScheduleNotification.
			if (hasMsgId)
			{
				notificationService?.ScheduleMessage(brirevanMessage);
			}
			else if (hasAlertId)
			{
				notificationService.ScheduleNotification(brirevanMessage);
			}
			else
			{
				notificationService?.ScheduleNotification(brirevanMessage);
			}
		}

		public PushNotificationMessageService()
		{
			Logger.Info("Soft Initializing PushNotificationMessageService...");
		}

		/// <summary>
		/// Perform a "boot-up" of dependencies
		/// </summary>
		async void Initialize()
		{
			Logger.Info("PushNotificationMessagingService Application is in the background.");

			var versionInfo = Android.App.Application.Context.PackageManager.GetPackageInfo(Android.App.Application.Context.PackageName, 0);
			Logger.Info($"Alarm - Starting App Version Check {versionInfo.VersionName} ({versionInfo.VersionCode})");
			Logger.Info("PushNotificationMessagingService - App is NOT running - instantiating new dependencies...");
			// Construction order follows the dependencies: settings first, then database, file
			// system and API data service, then the services built on them. MaintenanceService
			// needs most of the others, and AuthenticationService is created last.
			settingsService = new SettingsService();
			var deviceInfo = new DeviceInfoService(settingsService);
			var db = new SqliteRensaZaDatabase();
			var fileSystemService = new FileSystemService(PCLStorage.FileSystem.Current);
			var apiDataCache = new ApiDataCache(fileSystemService);
			dataService = new ApiDataService(new ApiClient(), deviceInfo, fileSystemService, apiDataCache, settingsService, db);
			var systemTime = new AndroidSystemTimeService();
			timeService = new TimeService(systemTime, settingsService);
			var customerInfo = new CustomerInfoService(db, dataService, settingsService, timeService);
			var localeService = new LocalizationService(db, settingsService);
			notificationService = new NotificationService();
			var colorPicker = new ColorPicker();
			var dialogService = new DialogService(colorPicker);
			var checkToolService = new ChecklistService(dataService, db, fileSystemService, notificationService, timeService, localeService, settingsService, dialogService);
			var timedLogService = new TimedLogService(dataService, db, timeService, notificationService, settingsService);
			var assessmentService = new AssessmentService(dataService, db, fileSystemService, notificationService, timeService, localeService, settingsService);
			pnRegistration = new PushNotificationRegistrationService();
			syncService = new AlnoVio.Cross.Droid.BackgroundTasks.SyncService();
			customerTaskResponseService = new CustomerTaskResponseService(dataService, db, timeService, notificationService, settingsService, fileSystemService);
			customerMessageService = new MessageService(dataService, db, timeService, settingsService);
			maintenanceService = new MaintenanceService(apiDataCache, dataService, checkToolService, db, notificationService, customerInfo, localeService, deviceInfo, fileSystemService, timedLogService, timeService, settingsService, assessmentService, customerTaskResponseService, customerMessageService, dialogService);
			// This is the base BluetoothService, not the Android subclass, built with the shared
			// Logger.Current.
			var bluetoothService = new BluetoothService(settingsService, Logger.Current);
			authService = new AuthenticationService(settingsService, dataService, maintenanceService, customerInfo, deviceInfo, bluetoothService, dialogService, pnRegistration, notificationService, syncService);
		}

		public void ShowNotification(Message message, ISettingsService settings)
		{
			try
			{
				Logger.Info("Attempting to display a notification.");
				var intent = new Intent(Android.App.Application.Context, typeof(MainActivity));
				bool loudAlarms = settings.GetBool("UseLoudAlarms");
				bool alarmAlarms = settings.GetBool("UseDefaultAlarms");
				// Channel example: with loud on, default alarms on and suffix "v2", the id is
				// "application_notification_loud_v2". With default alarms off, it becomes
				// "DefaultSystemAlarmUri_v2" whatever the loud setting.
				string channelId = loudAlarms ? "application_notification_loud" : "application_notification";
				string channelSufix = settings.GetString("NotificationChannelSuffix");
				channelId = alarmAlarms ? channelId : "DefaultSystemAlarmUri";
				channelId = (!string.IsNullOrEmpty(channelSufix)) ? channelId + "_" + channelSufix : channelId;
				var notificationManager = Android.App.Application.Context.GetSystemService(Context.NotificationService) as NotificationManager;
				// Android 12 and later require PendingIntents to declare mutability, and Immutable
				// also keeps the intent unchanged by other apps.
				const PendingIntentFlags flags = (PendingIntentFlags)PendingIntentFlags.Immutable;
				var pendingIntent = PendingIntent.GetActivity(Android.App.Application.Context, 0, intent, flags);
				// 4 × 60 × 60 × 1000 = 14,400,000 ms; SetTimeoutAfter removes the notification
				// after that long if it is still showing.
				long antiPhantomTime = 4 * 60 * 60 * 1000; // 4 hours

				// SetDefaults(-1) is DEFAULT_ALL, turning on default sound, vibration and lights;
				// Max priority and the "call" category push the notification to the most prominent
				// presentation.
				NotificationCompat.Builder builder = new NotificationCompat.Builder(Android.App.Application.Context, channelId)
					.SetSmallIcon(Resource.Drawable.brirevan_notification_icon_md)
					.SetLargeIcon(BitmapFactory.DecodeResource(Android.App.Application.Context.Resources, Resource.Drawable.brirevan_notification_icon_md))
					.SetContentTitle(message.Title)
					.SetContentText(message.Body)
					.SetPriority((int)NotificationPriority.Max)
					.SetCategory("call")
					.SetDefaults(-1)
					.SetAutoCancel(true)
					.SetContentIntent(pendingIntent)
					.SetTimeoutAfter(antiPhantomTime)
				;

				if (alarmAlarms)
				{
					Android.Net.Uri alarmSound = Android.Net.Uri.Parse("android.intent.extra.ringtone.DEFAULT_URI");
					builder.SetSound(alarmSound); //this always just gives the default ring tone - so not that useful.
                    
				}

				Android.App.Notification notification = builder.Build();
				// The Insistent flag makes the notification sound repeat until the user responds
				// or the notification is cancelled.
				notification.Flags |= NotificationFlags.Insistent; // requires that the sound is looping before we can use the default alarm tone.

				if (notificationManager != null)
				{
					// A fixed id of 0 means each notification posted here replaces the previous
					// one.
					notificationManager.Notify(0, notification);
				}
			}
			catch (Exception ex)
			{
				Logger.Error(ex.Message);
			}
		}

		public void ProcessIncommingMessage(Message message)
		{
			// Forwards to the same process used by OnMessageReceived, so the message is scheduled
			// rather than shown directly.
			PushNotificationRegistrationProcess.ScheduleMessage(message);
		}
	}
}
