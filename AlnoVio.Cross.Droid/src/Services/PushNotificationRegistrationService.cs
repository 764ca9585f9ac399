/*
 * A Firebase instance-ID service that keeps the device's push token in settings and offers token
 * lookup and topic subscription. OnTokenRefresh stores the new token in the shared settings from
 * ServiceLocator and tries to send it to the server, logging failures instead of propagating them.
 * The remaining members are thin calls on the Firebase singletons, each skipped when the instance
 * is null.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using AndroidX.Core.App;
using AlnoVio.Cross.Services;
using Firebase.Iid;
using Firebase.Messaging;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Models.PushNotification;
using AlnoVio.Core.Services;
using AlnoVio.Logging;
using ApplicationContext = Android.App.Application;

namespace AlnoVio.Cross.Droid.Services
{
    [Service(Exported = true), 
        IntentFilter(new[] { "com.google.firebase.INSTANCE_ID_EVENT"})]
    public class PushNotificationRegistrationService : FirebaseInstanceIdService, IPushNotificationRegistrationService
    {
        static readonly string GOOGLE_SERVICES_PROJECT_NUMBER = "YOUR_GOOGLE_SERVICES_PROJECT_NUMBER";
        public PushNotificationRegistrationService()
        {
            Logger.Info("Soft Initializing PushNotificationRegistrationService...");
        }

        public override void OnTokenRefresh()
        {
            // The token can be null when no Firebase instance exists, and null is then stored as
            // the setting.
            var refreshedToken = FirebaseInstanceId.Instance?.Token;
            Logger.Info("Refreshed Push Notification token. " + refreshedToken);
            ISettingsService settings = ServiceLocator.Current.Settings;
            settings.NotificationToken = refreshedToken;

            try
            {
                // Will not push unless authenticated!
                PushNotificationRegistrationProcess.PushTokenToServer();
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex.StackTrace);
            }

            // The base call comes after the token is stored and the server push has been
            // attempted, even when the push threw.
            base.OnTokenRefresh();
        }

        public override Permission CheckPermission(string permission, int pid, int uid)
        {
            return base.CheckPermission(permission, pid, uid);
        }

        public string GetPlatformSpecificFCMToken()
        {
            // Requests a token for the given sender id with scope "FCM"; it returns null when no
            // Firebase instance is available.
            return FirebaseInstanceId.Instance?.GetToken(GOOGLE_SERVICES_PROJECT_NUMBER, "FCM");
        }

        public void Initialize()
        {
        }

        public void SubscribeToTopic(string topic)
        {
            FirebaseMessaging.Instance?.SubscribeToTopic(topic);
        }

        public void UnsubscribeToTopic(string topic)
        {
            FirebaseMessaging.Instance?.UnsubscribeFromTopic(topic);
        }
    }
}
