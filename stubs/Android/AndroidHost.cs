// Stand-in for the Android platform: the system side that a device keeps (main thread, started intents, registered
// receivers, running activities, permissions, settings). The device program and tests drive the app through it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Android.App
{
    /// <summary>The device: what the Android system keeps for the app, and the calls a host makes as the system.</summary>
    public static class AndroidHost
    {
        /// <summary>The package named in AndroidManifest.xml.</summary>
        public static string PackageName { get; set; } = "com.rensaza.alnovio";
        public static string VersionName { get; set; } = "1.0";
        public static int VersionCode { get; set; } = 1;
        public static BuildVersionCodes SdkInt { get; set; } = BuildVersionCodes.Tiramisu;
        /// <summary>Folder whose files AssetManager.Open serves (the project's Assets/).</summary>
        public static string AssetsDirectory { get; set; } = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets");

        public static readonly MainLooper MainLooper = new MainLooper();

        static Application application;
        public static Application Application => application ??= new Application();

        public static readonly HashSet<string> GrantedPermissions = new HashSet<string>();
        public static readonly List<PermissionRequest> PermissionRequests = new List<PermissionRequest>();
        /// <summary>Values behind Settings.Secure/Global/System, by name.</summary>
        public static readonly Dictionary<string, string> SystemSettings = new Dictionary<string, string>
        {
            ["android_id"] = Guid.NewGuid().ToString("N").Substring(0, 16),
            ["auto_time"] = "1",
            ["airplane_mode_on"] = "0",
        };

        public static readonly AlarmManager AlarmManager = new AlarmManager();
        public static readonly NotificationManager NotificationManager = new NotificationManager();
        public static readonly Android.OS.PowerManager PowerManager = new Android.OS.PowerManager();
        public static readonly Android.Media.AudioManager AudioManager = new Android.Media.AudioManager();
        public static readonly Android.Net.ConnectivityManager ConnectivityManager = new Android.Net.ConnectivityManager();
        public static readonly Android.Net.Wifi.WifiManager WifiManager = new Android.Net.Wifi.WifiManager();
        public static readonly Android.Bluetooth.BluetoothManager BluetoothManager = new Android.Bluetooth.BluetoothManager();
        public static readonly KeyguardManager KeyguardManager = new KeyguardManager();
        public static readonly Android.Hardware.Display.DisplayManager DisplayManager = new Android.Hardware.Display.DisplayManager();
        public static readonly Android.OS.UserManager UserManager = new Android.OS.UserManager();

        static readonly object gate = new object();
        static readonly List<Intent> startedActivities = new List<Intent>();
        static readonly List<(BroadcastReceiver Receiver, IntentFilter Filter)> receivers = new List<(BroadcastReceiver, IntentFilter)>();
        static readonly List<Activity> activities = new List<Activity>();
        static readonly List<Dialog> dialogs = new List<Dialog>();
        static readonly List<object> formsDialogs = new List<object>();

        /// <summary>Raised for every Context.StartActivity (the host decides whether to Launch it).</summary>
        public static event Action<Intent> ActivityStarted;
        /// <summary>Raised when an activity calls Finish.</summary>
        public static event Action<Activity> ActivityFinished;
        /// <summary>Raised when a native dialog is shown.</summary>
        public static event Action<Dialog> DialogShown;
        /// <summary>Raised for a Forms DisplayAlert (AlertArguments), DisplayActionSheet (ActionSheetArguments) or DisplayPromptAsync (PromptArguments); answer with its SetResult.</summary>
        public static event Action<object> FormsDialogShown;

        public static IReadOnlyList<Intent> StartedActivities { get { lock (gate) return startedActivities.ToList(); } }
        public static IReadOnlyList<Activity> Activities { get { lock (gate) return activities.ToList(); } }
        public static IReadOnlyList<Dialog> Dialogs { get { lock (gate) return dialogs.Where(d => d.IsShowing).ToList(); } }
        /// <summary>Forms alerts, action sheets and prompts not answered yet.</summary>
        public static IReadOnlyList<object> FormsDialogs { get { lock (gate) return formsDialogs.ToList(); } }
        public static IReadOnlyList<(BroadcastReceiver Receiver, IntentFilter Filter)> Receivers { get { lock (gate) return receivers.ToList(); } }

        /// <summary>The activity in front: the last resumed one still running.</summary>
        public static Activity CurrentActivity { get { lock (gate) return activities.LastOrDefault(a => a.State == ActivityState.Resumed); } }

        internal static Java.Lang.Object GetSystemService(string name)
        {
            switch (name)
            {
                case Context.AlarmService: return AlarmManager;
                case Context.NotificationService: return NotificationManager;
                case Context.PowerService: return PowerManager;
                case Context.AudioService: return AudioManager;
                case Context.ConnectivityService: return ConnectivityManager;
                case Context.WifiService: return WifiManager;
                case Context.BluetoothService: return BluetoothManager;
                case Context.KeyguardService: return KeyguardManager;
                case Context.DisplayService: return DisplayManager;
                case Context.UserService: return UserManager;
                default: return null;
            }
        }

        internal static void RecordStartActivity(Intent intent)
        {
            lock (gate) startedActivities.Add(intent);
            ActivityStarted?.Invoke(intent);
        }

        internal static void Register(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (gate) receivers.Add((receiver, filter));
        }

        internal static void RecordShown(Dialog dialog)
        {
            lock (gate) if (!dialogs.Contains(dialog)) dialogs.Add(dialog);
            DialogShown?.Invoke(dialog);
        }

        internal static void RecordFormsDialog(object arguments)
        {
            lock (gate) formsDialogs.Add(arguments);
            FormsDialogShown?.Invoke(arguments);
        }

        internal static void FormsDialogAnswered(object arguments)
        {
            lock (gate) formsDialogs.Remove(arguments);
        }

        internal static void RecordPermissionRequest(Activity activity, string[] permissions, int requestCode)
        {
            lock (gate) PermissionRequests.Add(new PermissionRequest(activity, permissions, requestCode));
        }

        /// <summary>Answers a permission request as the person would: grants or denies all, then calls back the activity.</summary>
        public static void AnswerPermissionRequest(PermissionRequest request, bool grant)
        {
            lock (gate) PermissionRequests.Remove(request);
            if (grant)
                foreach (var p in request.Permissions) GrantedPermissions.Add(p);
            var results = request.Permissions.Select(p => GrantedPermissions.Contains(p) ? Permission.Granted : Permission.Denied).ToArray();
            MainLooper.Invoke(() => request.Activity.OnRequestPermissionsResult(request.RequestCode, request.Permissions, results));
        }

        /// <summary>Sends a broadcast: to the explicit component of the intent (a new receiver), else to each registered receiver whose filter has the action.</summary>
        public static void SendBroadcast(Intent intent)
        {
            if (intent.ComponentType != null)
            {
                var receiver = (BroadcastReceiver)Activator.CreateInstance(intent.ComponentType);
                MainLooper.Invoke(() => receiver.OnReceive(Application, intent));
                return;
            }
            foreach (var (receiver, filter) in Receivers.Where(r => r.Filter.HasAction(intent.Action)))
                MainLooper.Invoke(() => receiver.OnReceive(Application, intent));
        }

        /// <summary>Starts the activity the intent names: creates it, hands it the intent, runs OnCreate and OnResume on the main thread.</summary>
        public static Activity Launch(Intent intent)
        {
            var activity = (Activity)Activator.CreateInstance(intent.ComponentType);
            activity.Intent = intent;
            lock (gate) activities.Add(activity);
            MainLooper.Invoke(() =>
            {
                activity.State = ActivityState.Created;
                activity.DoCreate(null);
                if (!activity.IsFinishing)
                {
                    activity.State = ActivityState.Resumed;
                    activity.DoResume();
                }
            });
            return activity;
        }

        public static void Resume(Activity activity) => MainLooper.Invoke(() => { activity.State = ActivityState.Resumed; activity.DoResume(); });

        public static void Pause(Activity activity) => MainLooper.Invoke(() => { activity.State = ActivityState.Paused; activity.DoPause(); });

        public static void Stop(Activity activity) => MainLooper.Invoke(() => { activity.State = ActivityState.Stopped; activity.DoStop(); });

        /// <summary>Takes the activity down: OnPause/OnStop as needed, then OnDestroy; it leaves the list.</summary>
        public static void Destroy(Activity activity)
        {
            MainLooper.Invoke(() =>
            {
                if (activity.State == ActivityState.Resumed) { activity.State = ActivityState.Paused; activity.DoPause(); }
                if (activity.State == ActivityState.Paused || activity.State == ActivityState.Created) { activity.State = ActivityState.Stopped; activity.DoStop(); }
                activity.State = ActivityState.Destroyed;
                activity.DoDestroy();
            });
            lock (gate) activities.Remove(activity);
        }

        /// <summary>Delivers the Back key to the activity in front.</summary>
        public static void PressBack(Activity activity) => MainLooper.Invoke(activity.OnBackPressed);

        /// <summary>Hands an activity result back to the activity that asked for it.</summary>
        public static void DeliverActivityResult(Activity activity, int requestCode, Result resultCode, Intent data) =>
            MainLooper.Invoke(() => activity.DoActivityResult(requestCode, resultCode, data));

        internal static void OnFinish(Activity activity) => ActivityFinished?.Invoke(activity);

        internal static bool AppInForeground { get { lock (gate) return activities.Any(a => a.State == ActivityState.Resumed); } }
    }

    public sealed class PermissionRequest
    {
        public Activity Activity { get; }
        public string[] Permissions { get; }
        public int RequestCode { get; }

        internal PermissionRequest(Activity activity, string[] permissions, int requestCode)
        {
            Activity = activity; Permissions = permissions; RequestCode = requestCode;
        }
    }

    public enum ActivityState { Initialized, Created, Resumed, Paused, Stopped, Destroyed }

    /// <summary>The app's main thread: one thread that runs posted work in order, with its SynchronizationContext installed.</summary>
    public sealed class MainLooper
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly Thread thread;

        internal MainLooper()
        {
            Context = new LooperSynchronizationContext(this);
            thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        public SynchronizationContext Context { get; }

        public bool IsCurrentThread => Thread.CurrentThread == thread;

        public void Post(Action action) => queue.Add(action);

        /// <summary>Runs the action on the main thread and waits for it; inline when already there.</summary>
        public void Invoke(Action action)
        {
            if (IsCurrentThread) { action(); return; }
            System.Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(() => { try { action(); } catch (System.Exception e) { error = e; } finally { done.Set(); } });
                done.Wait();
            }
            if (error != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>Waits until everything posted so far has run.</summary>
        public void Drain() => Invoke(() => { });

        void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(Context);
            foreach (var action in queue.GetConsumingEnumerable())
            {
                try { action(); }
                catch (System.Exception e) { if (UnhandledException != null) UnhandledException(e); else Console.Error.WriteLine(e); }
            }
        }

        /// <summary>An exception thrown by posted work (on a device this ends the app).</summary>
        public event Action<System.Exception> UnhandledException;

        sealed class LooperSynchronizationContext : SynchronizationContext
        {
            readonly MainLooper looper;

            public LooperSynchronizationContext(MainLooper looper) { this.looper = looper; }

            public override void Post(SendOrPostCallback d, object state) => looper.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state) => looper.Invoke(() => d(state));

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
