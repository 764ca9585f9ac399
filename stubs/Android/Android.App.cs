// Stand-in for the Android platform: Android.App (application, activities, services, alarms, pending intents,
// notifications, dialogs) as 003 calls it, keeping the state the system would keep.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;

namespace Android.App
{
    public enum Result { Canceled = 0, FirstUser = 1, Ok = -1 }

    public class Application : ContextWrapper
    {
        public static Context Context => AndroidHost.Application;

        public static System.Threading.SynchronizationContext SynchronizationContext => AndroidHost.MainLooper.Context;
    }

    public class Service : ContextWrapper
    {
    }

    public class Activity : ContextThemeWrapper
    {
        readonly Dictionary<int, View> views = new Dictionary<int, View>();

        public Intent Intent { get; set; }
        public Window Window { get; } = new Window();
        public ActivityState State { get; internal set; }
        public bool IsFinishing { get; private set; }
        /// <summary>The layout set by SetContentView.</summary>
        public int ContentLayoutId { get; private set; }
        /// <summary>The views the activity has looked up, by id (the host shows and taps them).</summary>
        public IReadOnlyDictionary<int, View> Views => views;
        public bool ShowWhenLocked { get; private set; }
        public bool TurnScreenOn { get; private set; }
        public bool MovedToBack { get; private set; }

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }

        public virtual void OnBackPressed() => Finish();

        internal void DoCreate(Bundle bundle) => OnCreate(bundle);
        internal void DoResume() => OnResume();
        internal void DoPause() => OnPause();
        internal void DoStop() => OnStop();
        internal void DoDestroy() => OnDestroy();
        internal void DoActivityResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);

        /// <summary>
        /// Always records the feature and returns true; Android instead throws when a feature is
        /// requested after SetContentView has added content.
        /// </summary>
        public bool RequestWindowFeature(WindowFeatures featureId)
        {
            Window.Features.Add(featureId);
            return true;
        }

        public void SetContentView(int layoutResID) => ContentLayoutId = layoutResID;

        public View FindViewById(int id) => FindViewById<View>(id);

        /// <summary>The view with the id in the content layout; made on first look-up.</summary>
        public T FindViewById<T>(int id) where T : View
        {
            // An unknown id never gives null here: a view of type T is constructed and cached.
            // Android returns null for an id that is not in the layout, and this stub's
            // SetContentView inflates nothing.
            if (!views.TryGetValue(id, out var view))
            {
                view = (View)Activator.CreateInstance(typeof(T), this);
                view.Id = id;
                views[id] = view;
            }
            return (T)view;
        }

        public void Finish()
        {
            IsFinishing = true;
            AndroidHost.OnFinish(this);
        }

        /// <summary>
        /// Only finishes the activity; Android also removes its task from the recent tasks.
        /// </summary>
        public void FinishAndRemoveTask() => Finish();

        /// <summary>
        /// Always false here, and nothing is released, unlike Android, which may release the
        /// instance and then returns true.
        /// </summary>
        public bool ReleaseInstance() => false;

        public void RunOnUiThread(Action action)
        {
            if (AndroidHost.MainLooper.IsCurrentThread) action();
            else AndroidHost.MainLooper.Post(action);
        }

        /// <summary>
        /// Ignores nonRoot and always succeeds; on Android, with nonRoot false, a non-root activity
        /// is not moved and false is returned.
        /// </summary>
        public bool MoveTaskToBack(bool nonRoot)
        {
            MovedToBack = true;
            return true;
        }

        public void RequestPermissions(string[] permissions, int requestCode) =>
            AndroidHost.RecordPermissionRequest(this, permissions, requestCode);

        public void SetShowWhenLocked(bool showWhenLocked) => ShowWhenLocked = showWhenLocked;

        public void SetTurnScreenOn(bool turnScreenOn) => TurnScreenOn = turnScreenOn;

        public void SetPersistent(bool isPersistent) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Name { get; set; }
        public string Theme { get; set; }
        public string Icon { get; set; }
        public bool NoHistory { get; set; }
        public bool Exported { get; set; }
        public bool MainLauncher { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public Type ParentActivity { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public bool Exported { get; set; }
    }

    public enum AlarmType { RtcWakeup = 0, Rtc = 1 }

    /// <summary>Alarms by their PendingIntent (kind, request code, component, action): a new one with the same key replaces the old; Cancel removes it.</summary>
    public class AlarmManager : Java.Lang.Object
    {
        public const string ActionScheduleExactAlarmPermissionStateChanged = "android.app.action.SCHEDULE_EXACT_ALARM_PERMISSION_STATE_CHANGED";

        readonly List<Alarm> alarms = new List<Alarm>();

        /// <summary>Whether the app may set exact alarms (the user's choice in settings).</summary>
        public bool ExactAlarmsAllowed { get; set; } = true;

        public IReadOnlyList<Alarm> Alarms { get { lock (alarms) return alarms.ToList(); } }

        public bool CanScheduleExactAlarms() => ExactAlarmsAllowed;

        /// <summary>
        /// Sets the alarm even when ExactAlarmsAllowed is false, whereas Android throws
        /// SecurityException to apps targeting Android 12 or later that may not schedule exact
        /// alarms.
        /// </summary>
        public void SetExactAndAllowWhileIdle(AlarmType type, long triggerAtMillis, PendingIntent operation) =>
            Add(new Alarm(type, triggerAtMillis, operation, false));

        public void SetAlarmClock(AlarmClockInfo info, PendingIntent operation) =>
            Add(new Alarm(AlarmType.RtcWakeup, info.TriggerTime, operation, true));

        public void Cancel(PendingIntent operation)
        {
            lock (alarms) alarms.RemoveAll(a => a.Operation.SameAs(operation));
        }

        void Add(Alarm alarm)
        {
            lock (alarms)
            {
                alarms.RemoveAll(a => a.Operation.SameAs(alarm.Operation));
                alarms.Add(alarm);
            }
        }

        /// <summary>Removes and sends every alarm due at nowMillis (epoch ms), earliest first; returns them.</summary>
        public IReadOnlyList<Alarm> FireDue(long nowMillis)
        {
            List<Alarm> due;
            lock (alarms)
            {
                due = alarms.Where(a => a.TriggerAtMillis <= nowMillis).OrderBy(a => a.TriggerAtMillis).ToList();
                alarms.RemoveAll(due.Contains);
            }
            foreach (var alarm in due)
                alarm.Operation.Send();
            return due;
        }

        public sealed class AlarmClockInfo : Java.Lang.Object
        {
            public AlarmClockInfo(long triggerTime, PendingIntent showIntent)
            {
                TriggerTime = triggerTime;
                ShowIntent = showIntent;
            }

            public long TriggerTime { get; }
            public PendingIntent ShowIntent { get; }
        }

        public sealed class Alarm
        {
            internal Alarm(AlarmType type, long triggerAtMillis, PendingIntent operation, bool isAlarmClock)
            {
                Type = type; TriggerAtMillis = triggerAtMillis; Operation = operation; IsAlarmClock = isAlarmClock;
            }

            public AlarmType Type { get; }
            public long TriggerAtMillis { get; }
            public PendingIntent Operation { get; }
            public bool IsAlarmClock { get; }
            public DateTimeOffset TriggerAt => DateTimeOffset.FromUnixTimeMilliseconds(TriggerAtMillis);
        }
    }

    [Flags]
    public enum PendingIntentFlags { UpdateCurrent = 134217728, Immutable = 67108864, CancelCurrent = 268435456, OneShot = 1073741824 }

    /// <summary>A recorded wish to broadcast to a receiver or start an activity later, with its intent.</summary>
    public sealed class PendingIntent : Java.Lang.Object
    {
        PendingIntent(bool isBroadcast, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            IsBroadcast = isBroadcast; RequestCode = requestCode; Intent = intent; Flags = flags;
        }

        public bool IsBroadcast { get; }
        public int RequestCode { get; }
        public Intent Intent { get; }
        public PendingIntentFlags Flags { get; }

        /// <summary>
        /// The context is ignored and the flags are only stored, so each call makes a new object.
        /// Android instead hands back the existing matching pending intent and applies
        /// UpdateCurrent or CancelCurrent to it.
        /// </summary>
        public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, PendingIntentFlags flags) =>
            new PendingIntent(true, requestCode, intent, flags);

        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) =>
            new PendingIntent(false, requestCode, intent, flags);

        /// <summary>Two pending intents are the same when kind, request code and the intent's component, action and data match (extras do not count).</summary>
        public bool SameAs(PendingIntent other) =>
            other != null && IsBroadcast == other.IsBroadcast && RequestCode == other.RequestCode && Intent.FilterEquals(other.Intent);

        /// <summary>Performs it: delivers the broadcast or starts the activity.</summary>
        public void Send()
        {
            if (IsBroadcast) AndroidHost.SendBroadcast(Intent);
            else AndroidHost.Application.StartActivity(Intent);
        }
    }

    [Flags]
    public enum NotificationFlags { ShowLights = 1, OngoingEvent = 2, Insistent = 4, OnlyAlertOnce = 8, AutoCancel = 16, NoClear = 32 }

    public enum NotificationImportance { Unspecified = -1000, None = 0, Min = 1, Low = 2, Default = 3, High = 4, Max = 5 }

    public enum NotificationPriority { Min = -2, Low = -1, Default = 0, High = 1, Max = 2 }

    public enum InterruptionFilter { Unknown = 0, All = 1, Priority = 2, None = 3, Alarms = 4 }

    public class Notification : Java.Lang.Object
    {
        public NotificationFlags Flags { get; set; }
        public string ChannelId { get; internal set; }
        public string Title { get; internal set; }
        public string Text { get; internal set; }
        public string BigText { get; internal set; }
        public string Category { get; internal set; }
        public string Group { get; internal set; }
        public int Priority { get; internal set; }
        public int Defaults { get; internal set; }
        public int Visibility { get; internal set; }
        public int SmallIcon { get; internal set; }
        public bool AutoCancel { get; internal set; }
        public long TimeoutAfter { get; internal set; }
        public Android.Net.Uri Sound { get; internal set; }
        public PendingIntent ContentIntent { get; internal set; }
        public PendingIntent DeleteIntent { get; internal set; }
        public IReadOnlyList<Action> Actions { get; internal set; } = new List<Action>();

        public sealed class Action
        {
            internal Action(int icon, string title, PendingIntent actionIntent)
            {
                Icon = icon; Title = title; ActionIntent = actionIntent;
            }

            public int Icon { get; }
            public string Title { get; }
            public PendingIntent ActionIntent { get; }
        }
    }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id; Name = name; Importance = importance;
        }

        public string Id { get; }
        public string Name { get; }
        public NotificationImportance Importance { get; }
        public string Description { get; set; }
        public bool Lights { get; private set; }
        public bool Vibration { get; private set; }
        public bool BypassDnd { get; private set; }
        public Android.Net.Uri Sound { get; private set; }
        public Android.Media.AudioAttributes AudioAttributes { get; private set; }

        public void EnableLights(bool lights) => Lights = lights;
        public void EnableVibration(bool vibration) => Vibration = vibration;
        public void SetBypassDnd(bool bypassDnd) => BypassDnd = bypassDnd;

        public void SetSound(Android.Net.Uri sound, Android.Media.AudioAttributes audioAttributes)
        {
            Sound = sound; AudioAttributes = audioAttributes;
        }
    }

    /// <summary>Posted notifications by (tag, id) and the app's channels.</summary>
    public class NotificationManager : Java.Lang.Object
    {
        readonly Dictionary<(string Tag, int Id), Notification> posted = new Dictionary<(string, int), Notification>();
        readonly Dictionary<string, NotificationChannel> channels = new Dictionary<string, NotificationChannel>();

        public event Action<string, int, Notification> Posted;

        public IReadOnlyDictionary<(string Tag, int Id), Notification> Notifications { get { lock (posted) return new Dictionary<(string, int), Notification>(posted); } }
        public IReadOnlyDictionary<string, NotificationChannel> Channels { get { lock (channels) return new Dictionary<string, NotificationChannel>(channels); } }
        public InterruptionFilter CurrentInterruptionFilter { get; private set; } = InterruptionFilter.All;
        public bool NotificationsEnabled { get; set; } = true;
        public bool IsNotificationPolicyAccessGranted { get; set; } = true;

        public void Notify(int id, Notification notification) => Notify(null, id, notification);

        /// <summary>
        /// Posts even when NotificationsEnabled is false or the channel was never created, cases in
        /// which Android would not show the notification.
        /// </summary>
        public void Notify(string tag, int id, Notification notification)
        {
            lock (posted) posted[(tag, id)] = notification;
            Posted?.Invoke(tag, id, notification);
        }

        public void Cancel(string tag, int id)
        {
            lock (posted) posted.Remove((tag, id));
        }

        public bool AreNotificationsEnabled() => NotificationsEnabled;

        /// <summary>
        /// Ignores IsNotificationPolicyAccessGranted; Android throws SecurityException when the app
        /// lacks notification policy access.
        /// </summary>
        public void SetInterruptionFilter(InterruptionFilter interruptionFilter) => CurrentInterruptionFilter = interruptionFilter;

        public void CreateNotificationChannel(NotificationChannel channel)
        {
            // A channel whose id already exists is kept unchanged, whereas Android updates the
            // stored channel's name and description.
            lock (channels) if (!channels.ContainsKey(channel.Id)) channels[channel.Id] = channel;
        }

        public void DeleteNotificationChannel(string channelId)
        {
            lock (channels) channels.Remove(channelId);
        }
    }

    public class KeyguardManager : Java.Lang.Object
    {
        public bool Locked { get; set; }

        /// <summary>
        /// Unlocks at once and never calls the callback; Android may prompt the user and reports
        /// the outcome through the callback.
        /// </summary>
        public void RequestDismissKeyguard(Activity activity, KeyguardDismissCallback callback = null) => Locked = false;

        public bool InKeyguardRestrictedInputMode() => Locked;

        public class KeyguardDismissCallback : Java.Lang.Object { }
    }

    public enum Importance { Foreground = 100, Visible = 200, Service = 300, Cached = 400, Gone = 1000 }

    public class ActivityManager : Java.Lang.Object
    {
        /// <summary>Foreground while an activity of the app is resumed, otherwise cached (in the background).</summary>
        public static void GetMyMemoryState(RunningAppProcessInfo outState) =>
            outState.Importance = AndroidHost.AppInForeground ? Importance.Foreground : Importance.Cached;

        public class RunningAppProcessInfo : Java.Lang.Object
        {
            public const Importance ImportanceForeground = Importance.Foreground;

            public Importance Importance;
        }
    }

    /// <summary>A dialog with a title, message, optional view and buttons; the host reads and clicks it.</summary>
    public class Dialog : Java.Lang.Object
    {
        internal readonly Dictionary<int, (string Text, EventHandler<DialogClickEventArgs> Handler)> buttons = new Dictionary<int, (string, EventHandler<DialogClickEventArgs>)>();

        public string Title { get; internal set; }
        public string Message { get; internal set; }
        public View View { get; internal set; }
        public bool IsShowing { get; private set; }
        public bool Cancelable { get; private set; } = true;
        public IReadOnlyDictionary<int, string> Buttons => buttons.ToDictionary(b => b.Key, b => b.Value.Text);

        public void Show()
        {
            IsShowing = true;
            AndroidHost.RecordShown(this);
        }

        public void Dismiss() => IsShowing = false;

        public void SetCancelable(bool flag) => Cancelable = flag;

        /// <summary>
        /// Ignores the flag, unlike Android, where it decides whether a touch outside the dialog
        /// cancels it.
        /// </summary>
        public void SetCanceledOnTouchOutside(bool cancel) { }

        /// <summary>Clicks a button (DialogButton.Positive = -1, Negative = -2, Neutral = -3) on the main thread, then dismisses.</summary>
        public void Click(int which)
        {
            AndroidHost.MainLooper.Invoke(() => buttons[which].Handler?.Invoke(this, new DialogClickEventArgs(which)));
            Dismiss();
        }
    }

    public class AlertDialog : Dialog
    {
        public class Builder
        {
            readonly AlertDialog dialog = new AlertDialog();

            public Builder(Context context) { }

            public Builder SetTitle(string title) { dialog.Title = title; return this; }

            public Builder SetMessage(string message) { dialog.Message = message; return this; }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                dialog.buttons[-1] = (text, handler);
                return this;
            }

            /// <summary>
            /// Returns the same dialog on every call, whereas Android builds a new dialog each time
            /// Create is called.
            /// </summary>
            public AlertDialog Create() => dialog;
        }
    }
}
