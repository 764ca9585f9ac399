/*
 * Connects the push provider to the server and turns incoming push payloads into messages. The
 * device's token comes from the platform-specific registration service, is cached in settings, and
 * is uploaded through the API service once valid credentials or tokens exist. Incoming payloads
 * become Message objects: a topic is chosen and simple HTML is stripped from the body.
 * RefreshMessages checks tokens, pushes local entries, then pulls message definitions. Services
 * are looked up on each call through ServiceLocator or App, and ServiceLocator lookups yield null
 * until App.Container exists.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Models.PushNotification;
using AlnoVio.Core.Services;
using AlnoVio.Logging;

namespace AlnoVio.Cross.Services
{
    /// <summary>
    /// Push notification registration process. 
    /// This class contains methods to get push registration id from the provider (FCM) and pushing the token to server.
    /// This class calls the platform-specific Push implementation to get and remove Push tokens.
    /// </summary>
    public static class PushNotificationRegistrationProcess
    {
        /// <summary>
        /// The upload is started but not awaited, so its result and any failure never reach the
        /// caller. It is skipped when no API service resolves, or when neither this platform's
        /// credentials nor the stored tokens are valid.
        /// </summary>
        public static void PushTokenToServer()
        {
            Logger.Info($"{nameof(PushTokenToServer)}()");
            var apiDataService = ServiceLocator.Current.Resolve<IApiDataService>();
            var deviceInfoService = ServiceLocator.Current.Resolve<IDeviceInfoService>();
            var credentials = ServiceLocator.Current.Settings.GetCredentials(deviceInfoService.Platform);

            // Only upload push token if there are tokens stored.
            if ((credentials != null && credentials.Valid()) || ServiceLocator.Current.Settings.IsTokensValid())
            {
                apiDataService?.UploadNotificationToken();
            }
        }
        /// <summary>
        /// Returns true at once when a token is already cached in settings, and does not upload it
        /// again. Otherwise it asks the platform for a token, and an empty result returns false. A
        /// new token is saved before the upload, so it stays cached even when the upload is skipped
        /// or fails. True is returned only when the upload runs and reports success.
        /// </summary>
        public static async Task<bool> GetFCMToken()
        {
            Logger.Info($"{nameof(GetFCMToken)}()");
            var settingsService = ServiceLocator.Current.Settings;
            var notificationToken = settingsService.NotificationToken;
            if (!string.IsNullOrEmpty(notificationToken))
            {
                Logger.Info("Token already exists in settings returning true. Notification token: " + notificationToken);
                return true;
            }

            var pushRegistrationService = ServiceLocator.Current.Resolve<IPushNotificationRegistrationService>();

            // FCM/Firbase creates the token.
            var token = pushRegistrationService.GetPlatformSpecificFCMToken();
            if (!string.IsNullOrEmpty(token))
            {
                Logger.Info($"{nameof(GetFCMToken)}() - Token Requested from Server. Push Notification token. " + token);
                var apiDataService = ServiceLocator.Current.Resolve<IApiDataService>();
                var deviceInfoService = ServiceLocator.Current.Resolve<IDeviceInfoService>();

                settingsService.NotificationToken = token;

                var credentials = ServiceLocator.Current.Settings.GetCredentials(deviceInfoService.Platform);
                var results = false;

                // Works in all instances, but if no credentials stored and no token in settings, the upload will fail.
                if ((credentials != null && credentials.Valid()) || ServiceLocator.Current.Settings.IsTokensValid())
                {
                    results = await (apiDataService?.UploadNotificationToken());
                }

                Logger.Info($"{nameof(apiDataService.UploadNotificationToken)}() result: {results}");
                return results;
            }
            return false;
        }

		/// <summary>
		/// Because this is async void, callers cannot await it, and completion reaches them only
		/// through taskCompleted, which is passed to PullMessageDefinitions. Any exception,
		/// including the rethrown UnauthorizedAccessException, lands in the outer catch and is only
		/// logged. On that path, or when PushEntries returns false, the callback is not invoked
		/// here.
		/// </summary>
		public static async void RefreshMessages(TaskCompletedCallback taskCompleted)
        {
            var notificationService = App.Resolve<INotificationService>();
            
            try
            {
                var apiDataService = App.Resolve<IApiDataService>();
                var settingsService = ServiceLocator.Current.Settings;
                var messageService = App.Resolve<AlnoVio.Core.Contracts.Services.IMessageService>();

                try
                {
                    Logger.Info($"Validating token prior to refreshing task and response data.");
                    // The returned flag is only logged; only an UnauthorizedAccessException stops
                    // the refresh.
                    var tokenIsValid = await apiDataService.RefreshTokens(false, true);
                    Logger.Info($"Is token valid: {tokenIsValid}");
                }
                catch (System.UnauthorizedAccessException ex)
                {
                    Logger.Error($"Refresh failed while refreshing tasks! Tokens are invalid. Signing out. {ex.Message}");
                    // Stored tokens are cleared before the exception is rethrown to the outer
                    // catch.
                    settingsService.ResetTokens();
                    throw;
                }

                Logger.Info("MessageSelectionViewModel.Refresh(). Full Refresh is true. Loading Message Definitions.");

                TaskCompletedCallback callback = taskCompleted;
                
                // Definitions are pulled only after PushEntries reports success; on false the pull
                // is skipped and an error is logged.
                var exportResult = await messageService.PushEntries();
                if (exportResult)
                {
                    await messageService.PullMessageDefinitions(callback);
                }
                else
                {
                    Logger.Error("Unable to pull message definitions! There was an error during the PushEntries() method.");            
                }
            }
            catch (System.Exception ex)
            {
                Logger.Error($"Unable to refresh message during a {nameof(App)}_OnMessagingReceived() process. " + ex.Message);
            }
        }

        /// <summary>
        /// Logs the title and body, then returns without scheduling if no notification service
        /// resolves.
        /// </summary>
        public static void ScheduleMessage(Message message)
        {
            var notificationService = App.Resolve<INotificationService>();
            Logger.Info("App.xaml.cs.... Messaging! title: " + message.Title + ", message: " + message.Body);

            if (notificationService == null)
            {
                return;
            }

            notificationService.ScheduleMessage(message);
        }

        /// <summary>
        /// Returns null for a trimmed topic ending in "system", such as "/topics/system". A missing
        /// title or body falls back to the data entries keyed "title" and "body", since nameof
        /// yields the parameter names.
        /// </summary>
        public static Message OnMessageReceived(string topic, string title, string body, IDictionary<string, string> data)
        {
            var trimmedTopic = topic?.Trim();

            Logger.Info($"[{nameof(PushNotificationRegistrationProcess)}] Processing Notification Message Topic: " + trimmedTopic);
            if (!string.IsNullOrEmpty(trimmedTopic) && trimmedTopic.EndsWith("system"))
            {
                Logger.Warn($"[{nameof(PushNotificationRegistrationProcess)}] Discarding message from system topic: " + trimmedTopic + ". Must provide token for single device.");
                return null;
            }

            var hasCredentials = false;
            string dataTopic = null;

            if (data != null)
            {
                
                if (string.IsNullOrEmpty(title))
                {
                    data.TryGetValue(nameof(title), out title);
                }

                if (string.IsNullOrEmpty(body))
                {
                    data.TryGetValue(nameof(body), out body);
                }

                data.TryGetValue(nameof(topic), out dataTopic);

                // Either an InviteCode and AccountName pair or an AuthToken and RefreshToken pair
                // marks the payload as carrying credentials. Only the keys' presence matters; the
                // values are not read.
                if (data.TryGetValue("InviteCode", out var inviteCode) &&
                    data.TryGetValue("AccountName", out var accountName))
                {
                    hasCredentials = true;
                }

                if (data.TryGetValue("AuthToken", out var authToken) &&
                    data.TryGetValue("RefreshToken", out var refreshToken))
                {
                    hasCredentials = true;
                }

            }

            // A credentials payload always gets the topic "credentials", ahead of any topic in the
            // data. Otherwise a data topic replaces the parameter with "topic/" rewritten to
            // "topics/", so "topic/alerts" becomes "topics/alerts" and "topics/alerts" stays
            // unchanged. With neither, the original parameter is kept, untrimmed.
            if (hasCredentials)
            {
                topic = "credentials";
                Logger.Info($"[{nameof(PushNotificationRegistrationProcess)}] Credentials are found. Switching to topic: " + topic);
            }
            else if (!string.IsNullOrEmpty(dataTopic))
            {
                topic = dataTopic.Replace("topic/", "topics/");
                Logger.Info($"[{nameof(PushNotificationRegistrationProcess)}] Message data is found. Switching to topic: " + topic);
            }

            //HTML Issues???
            body = body?.Replace("<div>", "").Replace("</div>", "");
            // Only these exact lowercase tags are removed. A tag with attributes, another case, or
            // a form like "<br/>" stays in the body, and "<br>" leaves no line break, so "a<br>b"
            // becomes "ab".
            body = body?.Replace("<blockquote>", "").Replace("</blockquote>", "");
            body = body?.Replace("<strong>", "").Replace("</strong>", "");
            body = body?.Replace("<em>", "").Replace("</em>", "");
            body = body?.Replace("<del>", "").Replace("</del>", "");
            body = body?.Replace("<ul>", "").Replace("</ul>", "");
            body = body?.Replace("<br>", "").Replace("</br>", "");
            body = body?.Replace("<li>", "").Replace("</li>", "");
            body = body?.Replace("<ol>", "").Replace("</ol>", "");
            body = body?.Replace("<pre>", "").Replace("</pre>", "");
            body = body?.Replace("<h1>", "").Replace("</h1>", "");
            body = body?.Replace("<h2>", "").Replace("</h2>", "");
            body = body?.Replace("<h3>", "").Replace("</h3>", "");

            Logger.Info($"[{nameof(PushNotificationRegistrationProcess)}] Message Post-Processing: {title}/{body}/{topic}/{data}");
            return new Message
            {
                Title = title,
                Body = body,
                Topic = topic,
                Data = data
            };
        }

    }
}
