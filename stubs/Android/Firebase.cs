// Stand-in for the Firebase packages (app, messaging, instance id, crashlytics, analytics) as 003 calls them.
// Messages reach the app only when the host hands them in (FirebaseMessaging.Deliver).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;

namespace Firebase
{
    public sealed class FirebaseApp : Java.Lang.Object
    {
        public static FirebaseApp Instance { get; private set; }

        public static FirebaseApp InitializeApp(Context context) => Instance ??= new FirebaseApp();
    }

    internal static class AppServices
    {
        /// <summary>The one non-abstract subclass of T in the loaded assemblies: the service the manifest declares.</summary>
        internal static T Create<T>() where T : Service
        {
            var type = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic)
                .SelectMany(a => { try { return a.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                .Single(t => typeof(T).IsAssignableFrom(t) && !t.IsAbstract && t != typeof(T));
            return (T)Activator.CreateInstance(type);
        }
    }
}

namespace Firebase.Crashlytics
{
    public sealed class FirebaseCrashlytics : Java.Lang.Object
    {
        public static FirebaseCrashlytics Instance { get; } = new FirebaseCrashlytics();

        public bool CollectionEnabled { get; private set; }

        public void SetCrashlyticsCollectionEnabled(bool enabled) => CollectionEnabled = enabled;

        /// <summary>No crash reports are kept on this machine, so none are unsent.</summary>
        public Task<bool> CheckForUnsentReports() => Task.FromResult(false);

        public void SendUnsentReports() { }
    }
}

namespace Firebase.Analytics
{
    public sealed class FirebaseAnalytics : Java.Lang.Object
    {
        static readonly FirebaseAnalytics instance = new FirebaseAnalytics();
        readonly List<(string Name, Bundle Parameters)> events = new List<(string, Bundle)>();

        public static FirebaseAnalytics GetInstance(Context context) => instance;

        /// <summary>The events logged so far.</summary>
        public IReadOnlyList<(string Name, Bundle Parameters)> Events { get { lock (events) return events.ToList(); } }

        public void LogEvent(string name, Bundle parameters)
        {
            lock (events) events.Add((name, parameters));
        }
    }
}

namespace Firebase.Iid
{
    public class FirebaseInstanceIdService : Service
    {
        public virtual void OnTokenRefresh() { }
    }

    /// <summary>The device's registration token: one per install until the host refreshes it.</summary>
    public sealed class FirebaseInstanceId : Java.Lang.Object
    {
        public static FirebaseInstanceId Instance { get; } = new FirebaseInstanceId();

        public string Token { get; private set; } = Guid.NewGuid().ToString("N");

        public string GetToken(string authorizedEntity, string scope) => Token;

        /// <summary>Issues a new token and tells the app's FirebaseInstanceIdService (OnTokenRefresh).</summary>
        public void RefreshToken(string token)
        {
            Token = token;
            var service = Firebase.AppServices.Create<FirebaseInstanceIdService>();
            service.OnTokenRefresh();
        }
    }
}

namespace Firebase.Messaging
{
    public class RemoteMessage : Java.Lang.Object
    {
        RemoteMessage(string to, IDictionary<string, string> data)
        {
            To = to; Data = data;
        }

        public string To { get; }
        public IDictionary<string, string> Data { get; }

        public sealed class Builder
        {
            readonly string to;
            readonly Dictionary<string, string> data = new Dictionary<string, string>();

            public Builder(string to) { this.to = to; }

            public Builder AddData(string key, string value)
            {
                data[key] = value;
                return this;
            }

            public RemoteMessage Build() => new RemoteMessage(to, data);
        }
    }

    public class FirebaseMessagingService : Service
    {
        public virtual void OnMessageReceived(RemoteMessage message) { }
    }

    public sealed class FirebaseMessaging : Java.Lang.Object
    {
        readonly HashSet<string> topics = new HashSet<string>();

        public static FirebaseMessaging Instance { get; } = new FirebaseMessaging();

        public IReadOnlyCollection<string> Topics { get { lock (topics) return topics.ToList(); } }

        public Task SubscribeToTopic(string topic)
        {
            lock (topics) topics.Add(topic);
            return Task.CompletedTask;
        }

        public Task UnsubscribeFromTopic(string topic)
        {
            lock (topics) topics.Remove(topic);
            return Task.CompletedTask;
        }

        /// <summary>Delivers a push as FCM does: a new instance of the app's FirebaseMessagingService gets OnMessageReceived, off the main thread.</summary>
        public static Task Deliver(RemoteMessage message) =>
            Task.Run(() => Firebase.AppServices.Create<FirebaseMessagingService>().OnMessageReceived(message));
    }
}
