// The device program: a stand-in for an Android device and a plain text renderer. This part plays the Android
// system around the app: it keeps the app's data folder where asked, points the app at the server replacement,
// launches the manifest's launcher activity, runs the activity lifecycle calls, follows each StartActivity, and
// carries out the person's commands (taps, typing, back, notifications, alarms, work, pushes, boot, scanner,
// camera, signature pad, probes, dialog answers). The console loop is in Program.cs; tests call this class.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using AlnoVio.Core.Helpers;
using AlnoVio.Core.Services;
using Android.App;
using Android.Content;
using AndroidX.Work;
using Firebase.Messaging;
using Plugin.BluetoothLE;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;
using Application = Xamarin.Forms.Application;

namespace AlnoVio.Stubs.Device
{
    /// <summary>
    /// Emulates the Android system around the app for a console or a test. Start points the app at
    /// its data folder and server, then launches the manifest's launcher activity. Activity starts
    /// and finishes the app reports are posted back to the main looper and handled by Follow and
    /// Finished, which keep one task list bottom first. Execute turns each command into work run on
    /// the main thread through OnMain. It needs the numbered targets from the last Screen call, and
    /// ends by waiting for the screen to settle. Messages and Errors collect what happened, under
    /// locks, until the next read.
    /// </summary>
    public sealed class DeviceHost
    {
        const string PermissionsFile = "device-permissions.txt";

        readonly Manifest manifest;
        readonly string dataDir;
        readonly Assembly appAssembly;
        /// <summary>The app's task: its activities, bottom first.</summary>
        readonly List<Activity> task = new List<Activity>();
        /// <summary>Activities started while the task was in the background: when they finish, the home screen returns.</summary>
        readonly HashSet<Activity> startedFromBackground = new HashSet<Activity>();
        readonly List<string> messages = new List<string>();
        readonly List<Exception> errors = new List<Exception>();
        readonly Dictionary<string, SimulatedThermaPenBlue> probes = new Dictionary<string, SimulatedThermaPenBlue>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, SimulatedBlueTherm> classicProbes = new Dictionary<string, SimulatedBlueTherm>(StringComparer.OrdinalIgnoreCase);
        bool inBackground;
        List<object> targets = new List<object>();

        DeviceHost(Manifest manifest, string dataDir, Assembly appAssembly)
        {
            this.manifest = manifest;
            this.dataDir = dataDir;
            this.appAssembly = appAssembly;
        }

        /// <summary>Exceptions the app's code threw on the main thread or in a command.</summary>
        public IReadOnlyList<Exception> Errors { get { lock (errors) return errors.ToList(); } }

        /// <summary>The activity in front, or null on the home screen.</summary>
        public Activity Foreground => inBackground ? null : task.LastOrDefault(a => a.State == ActivityState.Resumed);

        /// <summary>The Forms page on screen while a Forms activity is in front.</summary>
        public Page CurrentPage => Foreground is FormsAppCompatActivity ? FormsPlatform.CurrentPage : null;

        /// <summary>
        /// Turns the device on with the app installed: the app's data folder is dataDir, its API base URL the server
        /// replacement at apiUrl (and its time server this machine); then the launcher activity starts.
        /// </summary>
        public static DeviceHost Start(string apiUrl, string dataDir)
        {
            dataDir = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(dataDir);
            Environment.SetEnvironmentVariable(AppDataFolder.EnvironmentVariable, dataDir);
            // On Android TimeZoneInfo.Local's DisplayName is the tz id TimeHelper looks up; here it is the Id.
            TimeHelper.SetSystemTimeZoneResolver(() => TimeZoneInfo.Local.Id);

            var settings = new SettingsService();
            if (!string.IsNullOrEmpty(apiUrl))
                settings.AddOrUpdate(SettingsKeys.ApiBaseUrlOverride, apiUrl, null);

            var appAssembly = typeof(AlnoVio.Cross.Droid.MainActivity).Assembly;
            var manifest = Manifest.Load(Manifest.Locate(), appAssembly);
            AndroidHost.PackageName = manifest.Package;
            AndroidHost.VersionName = manifest.VersionName;
            AndroidHost.VersionCode = manifest.VersionCode;
            Xamarin.Essentials.AppInfo.Set(manifest.Package, manifest.VersionName, manifest.VersionCode.ToString(CultureInfo.InvariantCulture));
            // A device keeps its Android id across restarts: it is kept with the device's data.
            var androidIdFile = Path.Combine(dataDir, "android_id");
            if (File.Exists(androidIdFile))
                AndroidHost.SystemSettings["android_id"] = File.ReadAllText(androidIdFile).Trim();
            else
                File.WriteAllText(androidIdFile, AndroidHost.SystemSettings["android_id"]);

            var host = new DeviceHost(manifest, dataDir, appAssembly);
            host.LoadPermissions();
            AndroidHost.ActivityStarted += intent => AndroidHost.MainLooper.Post(() => host.Follow(intent));
            AndroidHost.ActivityFinished += activity => AndroidHost.MainLooper.Post(() => host.Finished(activity));
            AndroidHost.MainLooper.UnhandledException += host.Error;
            Plugin.Permissions.CrossPermissions.AppSettingsOpened += () => host.Message("The app opened its page in Android's settings.");
            host.OnMain(() => host.Follow(host.LauncherIntent()));
            host.WaitIdle();
            return host;
        }

        // ---- the system: activities ----

        Intent LauncherIntent() =>
            new Intent(AndroidHost.Application, manifest.LauncherActivity).SetAction("android.intent.action.MAIN").AddCategory(Intent.CategoryLauncher);

        /// <summary>Carries out a StartActivity as Android does (on the main thread).</summary>
        void Follow(Intent intent)
        {
            var type = intent.ComponentType;
            if (type == null || !typeof(Activity).IsAssignableFrom(type))
            {
                Message($"The app asked Android to open {intent.Action} {intent.Data} (outside the app).");
                return;
            }
            var top = task.LastOrDefault();
            var mode = manifest.LaunchMode(type);
            var existing = task.LastOrDefault(a => a.GetType() == type && !a.IsFinishing);
            // singleInstance is treated like singleTask here: the activity is looked up and reused
            // in this one task, while Android gives a singleInstance activity a task of its own. A
            // ClearTop intent also always reuses the existing instance. With a standard launch
            // mode and no SingleTop flag, Android finishes that instance and creates a new one
            // instead. The new intent is not handed to the reused activity by this branch.
            var reuse = existing != null && (mode == "singleTask" || mode == "singleInstance"
                || (intent.Flags & ActivityFlags.ClearTop) != 0
                || existing == top && (mode == "singleTop" || (intent.Flags & ActivityFlags.SingleTop) != 0));
            var fromBackground = inBackground;
            inBackground = false;
            if (reuse)
            {
                // As with ClearTop on Android, every activity above the reused one is destroyed,
                // from the top down.
                foreach (var above in task.Skip(task.IndexOf(existing) + 1).Reverse().ToList())
                    Destroy(above);
                if (existing.State != ActivityState.Resumed)
                    AndroidHost.Resume(existing);
                return;
            }
            if (top != null && top.State == ActivityState.Resumed)
                AndroidHost.Pause(top);
            Message($"Android started {type.Name}.");
            var activity = AndroidHost.Launch(intent);
            task.Add(activity);
            if (fromBackground)
                startedFromBackground.Add(activity);
            // The activity underneath is stopped only after the new one has launched, in the same
            // order Android uses: pause the old one, start the new one, then stop the old one. A
            // noHistory activity is destroyed at this point rather than stopped.
            if (top != null && !top.IsFinishing && !activity.IsFinishing)
            {
                if (manifest.NoHistory(top.GetType()))
                    Destroy(top);
                else if (top.State != ActivityState.Stopped)
                    AndroidHost.Stop(top);
            }
        }

        /// <summary>An activity called Finish: it is destroyed, and the one below comes back to the front.</summary>
        void Finished(Activity activity)
        {
            if (!task.Contains(activity))
                return;
            var wasTop = activity == task.Last();
            Message($"{activity.GetType().Name} finished.");
            Destroy(activity);
            if (!wasTop || inBackground)
                return;
            // An activity started while the app was in the background returns to the home screen
            // when it finishes, not to the activity below it. An empty task returns there too.
            if (startedFromBackground.Remove(activity) || task.Count == 0)
            {
                if (task.Count > 0)
                    inBackground = true;
                return;
            }
            var below = task.Last();
            if (below.State != ActivityState.Resumed)
                AndroidHost.Resume(below);
        }

        void Destroy(Activity activity)
        {
            task.Remove(activity);
            startedFromBackground.Remove(activity);
            AndroidHost.Destroy(activity);
        }

        /// <summary>The task leaves the screen: its top activity is paused and stopped.</summary>
        void ToBackground()
        {
            var top = task.LastOrDefault();
            if (top != null && top.State == ActivityState.Resumed)
                AndroidHost.Pause(top);
            if (top != null && top.State == ActivityState.Paused)
                AndroidHost.Stop(top);
            inBackground = true;
        }

        /// <summary>The app's icon: brings its task back, or starts the launcher activity.</summary>
        void Launch()
        {
            if (task.Count == 0)
            {
                Follow(LauncherIntent());
                return;
            }
            inBackground = false;
            var top = task.Last();
            if (top.State != ActivityState.Resumed)
                AndroidHost.Resume(top);
        }

        // ---- screen ----

        /// <summary>The screen as text, with each thing to act on numbered for the next command.</summary>
        public string Screen()
        {
            ScreenText screen = null;
            OnMain(() => screen = Draw());
            targets = screen.Targets;
            return screen.ToString();
        }

        ScreenText Draw()
        {
            var screen = new ScreenText();
            var front = Foreground;
            if (front == null)
                screen.Home(manifest.Label(manifest.LauncherActivity) ?? AndroidHost.PackageName);
            else if (front is FormsAppCompatActivity && FormsPlatform.CurrentPage != null)
            {
                screen.Page(FormsPlatform.CurrentPage);
            }
            else
                screen.Activity(front, manifest.Label(front.GetType()), id => ResourceName("Layout", id), id => ResourceName("Id", id));

            if (front == null)
            {
                lastBusy = false;
                return screen;
            }
            foreach (var request in AndroidHost.PermissionRequests.ToList())
                screen.PermissionRequest(request, manifest.Label(manifest.LauncherActivity));
            foreach (var dialog in AndroidHost.Dialogs)
                screen.NativeDialog(dialog);
            foreach (var dialog in AndroidHost.FormsDialogs)
                screen.FormsDialog(dialog);
            foreach (var dialog in DeviceDialogs.Open)
                screen.DeviceDialog(dialog);
            if (DeviceDialogs.Loading != null)
                screen.Loading(DeviceDialogs.Loading);
            if (DeviceCamera.Pending != null)
                screen.Camera(DeviceCamera.Pending);
            lastBusy = screen.Busy;
            return screen;
        }

        bool lastBusy;

        string ResourceName(string kind, int id)
        {
            var type = appAssembly.GetType("AlnoVio.Cross.Droid.Resource+" + kind);
            var field = type?.GetFields(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(f => f.FieldType == typeof(int) && (int)f.GetValue(null) == id);
            return field?.Name ?? id.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Waits until the app has settled: the main thread idle and the screen unchanged for a moment.</summary>
        public void WaitIdle(int maxSeconds = 20, int busySeconds = 60)
        {
            var start = DateTime.UtcNow;
            string last = null;
            var same = 0;
            while (true)
            {
                Thread.Sleep(100);
                AndroidHost.MainLooper.Drain();
                string now = null;
                OnMain(() => now = Draw().ToString());
                same = now == last ? same + 1 : 0;
                last = now;
                var elapsed = DateTime.UtcNow - start;
                if (same >= 4 && !lastBusy)
                    return;
                if (elapsed.TotalSeconds > (lastBusy ? busySeconds : maxSeconds))
                    return;
            }
        }

        // ---- commands ----

        /// <summary>Carries out one command line; returns what it has to say (may be empty). Call Screen() after it.</summary>
        public string Execute(string command)
        {
            var line = (command ?? "").Trim();
            var space = line.IndexOf(' ');
            var verb = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
            var rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            string reply;
            try
            {
                if (targets.Count == 0 && NeedsTargets(verb))
                    Screen();
                reply = Run(verb, rest);
            }
            catch (CommandException e)
            {
                reply = e.Message;
            }
            catch (Exception e)
            {
                Error(e);
                reply = null;
            }
            if (verb != "quit")
                WaitIdle();
            lock (messages)
            {
                if (reply != null) messages.Insert(0, reply);
            }
            return Messages();
        }

        /// <summary>What happened since the last call (activities started and finished, app errors, notes), then forgotten.</summary>
        public string Messages()
        {
            lock (messages)
            {
                var text = string.Join(Environment.NewLine, messages.Where(m => !string.IsNullOrEmpty(m)));
                messages.Clear();
                return text;
            }
        }

        static bool NeedsTargets(string verb) => verb == "tap" || verb == "type" || verb == "toggle" || verb == "pick";

        string Run(string verb, string rest)
        {
            switch (verb)
            {
                case "":
                    return "";
                case "tap":
                    return Tap(Target(rest, out _));
                case "type":
                    {
                        var target = Target(rest, out var text);
                        return Type(target, text);
                    }
                case "toggle":
                    return Toggle(Target(rest, out _));
                case "pick":
                    {
                        var target = Target(rest, out var option);
                        return Pick(target, option);
                    }
                case "back":
                    return Back();
                case "menu":
                    return Menu();
                case "notifications":
                    return Notifications();
                case "open":
                    return OpenNotification(Index(rest, out _));
                case "action":
                    {
                        var n = Index(rest, out var name);
                        return NotificationAction(n, name);
                    }
                case "alarms":
                    return Alarms();
                case "fire":
                    return Fire(Index(rest, out _));
                case "work":
                    return Work();
                case "push":
                    return Push(rest);
                case "boot":
                    return Broadcast(new Intent(Intent.ActionBootCompleted));
                case "broadcast":
                    // The system enters or leaves idle (Doze) mode, then tells the apps.
                    if (rest.Trim() == Android.OS.PowerManager.ActionDeviceIdleModeChanged)
                        AndroidHost.PowerManager.IsDeviceIdleMode = !AndroidHost.PowerManager.IsDeviceIdleMode;
                    return Broadcast(new Intent(rest.Trim()));
                case "scan":
                    return Scan(rest);
                case "photo":
                    return DeviceCamera.TakePhoto() ? "Photo taken." : "The camera is not open.";
                case "sign":
                    return Sign();
                case "probe":
                    return Probe(rest);
                case "answer":
                    return Answer(rest);
                case "web":
                    return Web(rest);
                case "quit":
                    return Quit();
                default:
                    return "Commands: tap N, type N TEXT, toggle N, pick N OPTION, back, menu, notifications, open N, action N NAME, alarms, fire N, work, push KEY=VALUE..., boot, broadcast ACTION, scan TEXT, photo, sign, probe NAME TEMP|press|battery N, answer BUTTON [TEXT], web [submit FORM [NAME=VALUE&...]], quit";
            }
        }

        /// <summary>
        /// `web`: the forms of the web page on screen; `web submit FORM [NAME=VALUE&...]`: the person fills in (values
        /// URL-encoded) and submits one, and the device plays the browser (WebEngine).
        /// </summary>
        string Web(string rest)
        {
            Android.Webkit.WebView web = null;
            OnMain(() => web = WebEngine.Find(CurrentPage));
            if (web == null)
                throw new CommandException("There is no web page on the screen.");
            var parts = rest.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                return WebEngine.Forms(web);
            if (parts[0] != "submit" || parts.Length < 2)
                throw new CommandException("Usage: web [submit FORM [NAME=VALUE&...]]");
            var values = (parts.Length > 2 ? parts[2] : "").Split('&', StringSplitOptions.RemoveEmptyEntries).Select(pair => pair.Split('=', 2))
                .Select(kv => new KeyValuePair<string, string>(Uri.UnescapeDataString(kv[0].Replace('+', ' ')), kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : ""));
            return WebEngine.Submit(web, parts[1], values);
        }

        object Target(string rest, out string remainder)
        {
            var n = Index(rest, out remainder);
            if (n < 1 || n > targets.Count)
                throw new CommandException($"There is no {n} on the screen.");
            return targets[n - 1];
        }

        static int Index(string rest, out string remainder)
        {
            var space = rest.IndexOf(' ');
            var number = space < 0 ? rest : rest.Substring(0, space);
            remainder = space < 0 ? "" : rest.Substring(space + 1);
            if (!int.TryParse(number, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                throw new CommandException("A number is expected, not '" + number + "'.");
            return n;
        }

        string Tap(object target)
        {
            string reply = null;
            OnMain(() =>
            {
                switch (target)
                {
                    case Xamarin.Forms.Button button:
                        if (!button.IsEnabled) { reply = "It is disabled."; return; }
                        button.SendClicked();
                        break;
                    case ImageButton imageButton:
                        if (!imageButton.IsEnabled) { reply = "It is disabled."; return; }
                        imageButton.SendClicked();
                        break;
                    case ToolbarItem item:
                        if (!item.IsEnabled) { reply = "It is disabled."; return; }
                        ((IMenuItemController)item).Activate();
                        break;
                    case Tappable tappable:
                        tappable.Gesture.SendTapped(tappable.View);
                        break;
                    case ListRow row:
                        if (row.Group >= 0)
                            row.List.NotifyRowTapped(row.Group, row.Index, row.Cell);
                        else
                            row.List.NotifyRowTapped(row.Index, row.Cell);
                        break;
                    case TableRow row:
                        ((ITableViewController)row.Table).Model.RowSelected(row.Cell);
                        break;
                    case ItemsRow row:
                        Select(row);
                        break;
                    case CarouselSwipe swipe:
                        swipe.View.Position += swipe.Step;
                        break;
                    case NavigationBack back:
                        back.Navigation.PopAsync();
                        break;
                    case LauncherIcon _:
                        Launch();
                        break;
                    case Android.Widget.Button native:
                        if (!native.Enabled) { reply = "It is disabled."; return; }
                        native.PerformClick();
                        break;
                    case Switch toggle:
                        toggle.IsToggled = !toggle.IsToggled;
                        break;
                    case CheckBox check:
                        check.IsChecked = !check.IsChecked;
                        break;
                    case VisualElement field when field is InputView || field is Picker || field is DatePicker || field is TimePicker:
                        field.Focus();
                        reply = "Use type N TEXT or pick N OPTION for this one.";
                        break;
                    default:
                        reply = "Nothing happens.";
                        break;
                }
            });
            return reply;
        }

        static void Select(ItemsRow row)
        {
            if (row.View is SelectableItemsView selectable)
            {
                if (selectable.SelectionMode == SelectionMode.Multiple)
                {
                    if (selectable.SelectedItems.Contains(row.Item))
                        selectable.SelectedItems.Remove(row.Item);
                    else
                        selectable.SelectedItems.Add(row.Item);
                }
                else if (selectable.SelectionMode == SelectionMode.Single)
                    selectable.SelectedItem = row.Item;
            }
            else if (row.View is CarouselView carousel)
                carousel.CurrentItem = row.Item;
        }

        string Type(object target, string text)
        {
            string reply = null;
            OnMain(() =>
            {
                switch (target)
                {
                    case Entry entry:
                        if (!entry.IsEnabled || entry.IsReadOnly) { reply = "It is read-only."; return; }
                        entry.Focus();
                        entry.Text = text;
                        entry.Unfocus();
                        break;
                    case Editor editor:
                        if (!editor.IsEnabled || editor.IsReadOnly) { reply = "It is read-only."; return; }
                        editor.Focus();
                        editor.Text = text;
                        editor.Unfocus();
                        break;
                    case SearchBar search:
                        search.Text = text;
                        break;
                    case ListRow row when row.Cell is EntryCell cell:
                        cell.Text = text;
                        break;
                    case Stepper stepper when double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value):
                        stepper.Value = value;
                        break;
                    case Slider slider when double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value):
                        slider.Value = value;
                        break;
                    default:
                        reply = "That is not a text field.";
                        break;
                }
            });
            return reply;
        }

        string Toggle(object target)
        {
            string reply = null;
            OnMain(() =>
            {
                switch (target)
                {
                    case Switch toggle:
                        if (!toggle.IsEnabled) { reply = "It is disabled."; return; }
                        toggle.IsToggled = !toggle.IsToggled;
                        break;
                    case CheckBox check:
                        if (!check.IsEnabled) { reply = "It is disabled."; return; }
                        check.IsChecked = !check.IsChecked;
                        break;
                    case ListRow row when row.Cell is SwitchCell cell:
                        cell.On = !cell.On;
                        break;
                    case TableRow row when row.Cell is SwitchCell cell:
                        cell.On = !cell.On;
                        break;
                    default:
                        reply = "That is not a switch.";
                        break;
                }
            });
            return reply;
        }

        string Pick(object target, string option)
        {
            string reply = null;
            OnMain(() =>
            {
                switch (target)
                {
                    case Picker picker:
                        var index = picker.Items.IndexOf(picker.Items.FirstOrDefault(i => string.Equals(i, option, StringComparison.OrdinalIgnoreCase)));
                        if (index < 0)
                        {
                            reply = "No option '" + option + "'; options: " + string.Join(" | ", picker.Items);
                            return;
                        }
                        picker.Focus();
                        picker.SelectedIndex = index;
                        picker.Unfocus();
                        break;
                    case DatePicker date when DateTime.TryParse(option, CultureInfo.InvariantCulture, DateTimeStyles.None, out var day):
                        date.Date = day.Date;
                        break;
                    case TimePicker time when TimeSpan.TryParse(option, CultureInfo.InvariantCulture, out var clock):
                        time.Time = clock;
                        break;
                    default:
                        reply = "That is not a picker (dates as yyyy-MM-dd, times as hh:mm).";
                        break;
                }
            });
            return reply;
        }

        string Back()
        {
            string reply = null;
            OnMain(() =>
            {
                var front = Foreground;
                if (front == null)
                {
                    reply = "The home screen has no back.";
                    return;
                }
                AndroidHost.PressBack(front);
                // The activity may take the back press by moving its task to the back instead of
                // finishing. The host then sends the whole task to the background, as the home
                // screen would.
                if (!front.IsFinishing && front.MovedToBack)
                    ToBackground();
            });
            return reply;
        }

        string Menu()
        {
            string reply = null;
            OnMain(() =>
            {
                var flyout = CurrentPage == null ? null : new[] { (Element)CurrentPage }.Concat(Ancestors(CurrentPage)).OfType<FlyoutPage>().FirstOrDefault();
                if (flyout == null)
                {
                    reply = "This screen has no menu.";
                    return;
                }
                flyout.IsPresented = true;
            });
            return reply;
        }

        static IEnumerable<Element> Ancestors(Element element)
        {
            for (var parent = element.Parent; parent != null; parent = parent.Parent)
                yield return parent;
        }

        // ---- notifications, alarms, work, pushes, broadcasts ----

        List<KeyValuePair<(string Tag, int Id), Notification>> PostedNotifications() =>
            AndroidHost.NotificationManager.Notifications.OrderBy(n => n.Key.Tag).ThenBy(n => n.Key.Id).ToList();

        string Notifications()
        {
            var posted = PostedNotifications();
            var topics = "Push topics: " + string.Join(", ", Firebase.Messaging.FirebaseMessaging.Instance.Topics);
            if (posted.Count == 0)
                return topics + Environment.NewLine + "No notifications.";
            var text = new StringBuilder(topics).AppendLine().Append("Notifications:");
            for (var i = 0; i < posted.Count; i++)
            {
                var n = posted[i].Value;
                text.AppendLine().Append($"  {i + 1}. {n.Title}: {n.BigText ?? n.Text}  [{n.ChannelId}]");
                if (n.Actions.Count > 0)
                    text.Append("  actions: " + string.Join(" | ", n.Actions.Select(a => a.Title)));
            }
            return text.ToString();
        }

        string OpenNotification(int n)
        {
            var posted = PostedNotifications();
            if (n < 1 || n > posted.Count)
                return $"There is no notification {n}.";
            var (key, notification) = (posted[n - 1].Key, posted[n - 1].Value);
            if (notification.AutoCancel || (notification.Flags & NotificationFlags.AutoCancel) != 0)
                AndroidHost.NotificationManager.Cancel(key.Tag, key.Id);
            if (notification.ContentIntent == null)
                return "The notification opens nothing.";
            notification.ContentIntent.Send();
            return null;
        }

        string NotificationAction(int n, string name)
        {
            var posted = PostedNotifications();
            if (n < 1 || n > posted.Count)
                return $"There is no notification {n}.";
            var actions = posted[n - 1].Value.Actions;
            var action = actions.FirstOrDefault(a => string.Equals(a.Title, name.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? actions.FirstOrDefault(a => a.Title != null && a.Title.StartsWith(name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (action == null)
                return $"Notification {n} has no action '{name}'.";
            action.ActionIntent.Send();
            return null;
        }

        List<AlarmManager.Alarm> ScheduledAlarms() => AndroidHost.AlarmManager.Alarms.OrderBy(a => a.TriggerAtMillis).ToList();

        string Alarms()
        {
            var alarms = ScheduledAlarms();
            if (alarms.Count == 0)
                return "No alarms.";
            var text = new StringBuilder("Alarms:");
            for (var i = 0; i < alarms.Count; i++)
            {
                var alarm = alarms[i];
                var intent = alarm.Operation.Intent;
                text.AppendLine().Append($"  {i + 1}. {alarm.TriggerAt.ToLocalTime():yyyy-MM-dd HH:mm:ss}{(alarm.IsAlarmClock ? " (alarm clock)" : "")} -> {intent.ComponentType?.Name ?? intent.Action}");
                if (intent.ExtraValues.Count > 0)
                    text.Append("  " + string.Join(", ", intent.ExtraValues.Select(e => e.Key + "=" + e.Value)));
            }
            return text.ToString();
        }

        /// <summary>Delivers the alarm now, as the system does at its time: it leaves the list and its PendingIntent is sent.</summary>
        string Fire(int n)
        {
            var alarms = ScheduledAlarms();
            if (n < 1 || n > alarms.Count)
                return $"There is no alarm {n}.";
            var alarm = alarms[n - 1];
            // The alarm leaves the list and fires at once, whatever its trigger time, so a test
            // need not wait for it. On a device, the system waits until TriggerAt.
            AndroidHost.AlarmManager.Cancel(alarm.Operation);
            alarm.Operation.Send();
            return null;
        }

        string Work()
        {
            var pending = WorkManager.Instance.Pending;
            if (pending.Count == 0)
                return "No work is enqueued.";
            var results = WorkManager.Instance.RunPendingAsync(TimeSpan.FromSeconds(15)).GetAwaiter().GetResult();
            return "Work: " + string.Join(", ", results.Select(r => $"{r.Key} -> {(r.Value == null ? "still running after 15 s (stopped)" : r.Value.Name)}"));
        }

        string Push(string rest)
        {
            var builder = new RemoteMessage.Builder(AndroidHost.PackageName);
            foreach (var pair in SplitPairs(rest))
                builder.AddData(pair.Key, pair.Value);
            FirebaseMessaging.Deliver(builder.Build()).GetAwaiter().GetResult();
            return "Push delivered.";
        }

        /// <summary>KEY=VALUE pairs; a value may be quoted to hold spaces.</summary>
        static IEnumerable<KeyValuePair<string, string>> SplitPairs(string text)
        {
            var i = 0;
            while (i < text.Length)
            {
                while (i < text.Length && text[i] == ' ') i++;
                var eq = text.IndexOf('=', i);
                if (eq < 0) yield break;
                var key = text.Substring(i, eq - i);
                i = eq + 1;
                string value;
                if (i < text.Length && text[i] == '"')
                {
                    var close = text.IndexOf('"', i + 1);
                    if (close < 0) close = text.Length;
                    value = text.Substring(i + 1, close - i - 1);
                    i = close + 1;
                }
                else
                {
                    var end = text.IndexOf(' ', i);
                    if (end < 0) end = text.Length;
                    value = text.Substring(i, end - i);
                    i = end;
                }
                yield return new KeyValuePair<string, string>(key, value);
            }
        }

        /// <summary>A system broadcast: to each manifest receiver whose filter has the action, and to the receivers the app registered.</summary>
        string Broadcast(Intent intent)
        {
            var count = 0;
            // Here every manifest receiver whose filter names the action gets an explicit copy of
            // the intent, whatever the action is. Since Android 8, most implicit broadcasts are
            // held back from manifest receivers, except exempted ones such as boot completed.
            foreach (var (receiver, actions) in manifest.Receivers.Where(r => r.Actions.Contains(intent.Action)))
            {
                var explicitIntent = new Intent(AndroidHost.Application, receiver).SetAction(intent.Action);
                AndroidHost.SendBroadcast(explicitIntent);
                count++;
            }
            // Receivers the app registered at run time get the intent unchanged. The count goes up
            // by one for all of them together, so the reply only tells whether anyone took the
            // broadcast.
            if (AndroidHost.Receivers.Any(r => r.Filter.HasAction(intent.Action)))
            {
                AndroidHost.SendBroadcast(intent);
                count++;
            }
            return count == 0 ? $"No receiver takes {intent.Action}." : $"Broadcast {intent.Action} sent.";
        }

        // ---- device stand-ins ----

        string Scan(string text)
        {
            string reply = "No QR scanner is scanning on this screen.";
            OnMain(() =>
            {
                var page = CurrentPage;
                var scanner = page == null ? null : Descendants(page).OfType<ZXing.Net.Mobile.Forms.ZXingScannerView>().FirstOrDefault(s => s.IsScanning);
                if (scanner != null && scanner.Scan(text))
                    reply = null;
            });
            return reply;
        }

        string Sign()
        {
            string reply = "No signature pad on this screen.";
            OnMain(() =>
            {
                var page = CurrentPage;
                var pad = page == null ? null : Descendants(page).OfType<SignaturePad.Forms.SignaturePadView>().FirstOrDefault(p => p.IsVisible);
                if (pad == null)
                    return;
                pad.AddStroke(new[] { new Point(10, 40), new Point(30, 10), new Point(50, 40), new Point(70, 10), new Point(90, 40) });
                reply = "Signed.";
            });
            return reply;
        }

        /// <summary>The page's elements, with the views made for collection rows.</summary>
        static IEnumerable<Element> Descendants(Element element)
        {
            foreach (var child in ((IElementController)element).LogicalChildren)
            {
                yield return child;
                foreach (var below in Descendants(child))
                    yield return below;
            }
            if (element is ContentPage page && page.Content != null && !((IElementController)element).LogicalChildren.Contains(page.Content))
                foreach (var below in new[] { page.Content }.Concat(Descendants(page.Content)))
                    yield return below;
            if (element is ItemsView items && items.ItemsSource != null)
                foreach (var item in items.ItemsSource)
                {
                    var view = ScreenText.ItemView(items, item);
                    if (view == null) continue;
                    yield return view;
                    foreach (var below in Descendants(view))
                        yield return below;
                }
            if (element is ListView list)
                foreach (var cell in ((ITemplatedItemsView<Cell>)list).TemplatedItems.OfType<ViewCell>().Where(c => c.View != null))
                    foreach (var below in new[] { cell.View }.Concat(Descendants(cell.View)))
                        yield return below;
        }

        // Models the simulated probes come as: a name holding none of them is a ThermaPen Blue's ("Thermapen Blue NAME").
        static readonly string[] LeModels = { "Thermapen", "ThermaQ", "RayTemp", "TempTest", "BlueTherm One", "BlueThermOne" };
        static readonly string[] ClassicModels = { "BlueTherm", "Blue Therm", "Blue2", "Blue 2" };

        /// <summary>probe NAME TEMP (puts it near the tablet or sets its reading), probe NAME press, probe NAME battery PERCENT.</summary>
        string Probe(string rest)
        {
            var space = rest.LastIndexOf(' ');
            var last = space > 0 ? rest.Substring(space + 1) : "";
            var name = space > 0 ? rest.Substring(0, space).Trim() : "";
            int? battery = null;
            var before = name.LastIndexOf(' ');
            if (before > 0 && name.Substring(before + 1).Equals("battery", StringComparison.OrdinalIgnoreCase) && int.TryParse(last, out var percent))
            {
                battery = percent;
                name = name.Substring(0, before).Trim();
            }
            probes.TryGetValue(name, out var le);
            classicProbes.TryGetValue(name, out var classic);
            if (battery != null || last.Equals("press", StringComparison.OrdinalIgnoreCase))
            {
                if (le == null && classic == null)
                    return $"There is no probe {name}.";
                if (battery != null)
                {
                    le?.SetBatteryLevel(battery.Value);
                    if (classic != null) classic.BatteryLevel = battery.Value;
                    return $"Probe {name} battery at {battery}%.";
                }
                le?.PressButton();
                classic?.PressButton();
                return $"Probe {name}: button pressed.";
            }
            if (space <= 0 || !double.TryParse(last, NumberStyles.Float, CultureInfo.InvariantCulture, out var celsius))
                return "Use: probe NAME TEMP (degrees Celsius), probe NAME press, probe NAME battery PERCENT.";
            if (le != null || classic != null)
            {
                le?.SetTemperature(celsius);
                if (classic != null) classic.TemperatureCelsius = celsius;
                return $"Probe {name} reads {celsius.ToString(CultureInfo.InvariantCulture)} °C.";
            }
            if (ClassicModels.Any(m => name.Contains(m)) && !LeModels.Any(m => name.Contains(m)))
            {
                // A classic probe is paired in the tablet's Bluetooth settings; the app finds it among the bonded devices.
                var hash = SimulatedProbes.DeviceIdFor(name).ToByteArray();
                var address = "00:1A:" + string.Join(":", hash.Take(4).Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));
                classic = classicProbes[name] = new SimulatedBlueTherm(name, address, celsius);
                // The classic probe counts as paired the moment it is added, with no pairing
                // prompt. Its address comes from a hash of its name, so the same name gives the
                // same address on every run.
                AndroidHost.BluetoothManager.Adapter.Bond(new Android.Bluetooth.BluetoothDevice(address, name) { Connector = d => classic.Open() });
                return $"Probe {name} (classic, {address}) is paired with the tablet, reading {celsius.ToString(CultureInfo.InvariantCulture)} °C.";
            }
            var advertised = LeModels.Any(m => name.Contains(m)) ? name : "Thermapen Blue " + name;
            probes[name] = SimulatedProbes.AddThermaPenBlue(advertised, celsius);
            return $"Probe {name} ({advertised}) is near the tablet, reading {celsius.ToString(CultureInfo.InvariantCulture)} °C.";
        }

        /// <summary>Presses the named button of the open dialog that has one (the system's permission prompt first).</summary>
        string Answer(string rest)
        {
            var space = rest.IndexOf(' ');
            var button = space < 0 ? rest : rest.Substring(0, space);
            var text = space < 0 ? null : rest.Substring(space + 1);
            // A label is matched by the first word (spaces in the label ignored) or by the whole rest ("Not now").
            bool Is(string label) => label != null && string.Equals(label.Replace(" ", ""), button, StringComparison.OrdinalIgnoreCase)
                || label != null && string.Equals(label, rest, StringComparison.OrdinalIgnoreCase);
            var request = AndroidHost.PermissionRequests.FirstOrDefault();
            if (request != null && (Is("Allow") || Is("Deny")))
            {
                // Granting the request also updates the Essentials permission status and the file
                // in the data folder. Later checks and later starts therefore see the answer,
                // since Android keeps a granted permission across restarts.
                AndroidHost.AnswerPermissionRequest(request, Is("Allow"));
                SavePermissions();
                ShareGrants();
                return null;
            }
            foreach (var dialog in AndroidHost.Dialogs.Reverse())
            {
                var match = dialog.Buttons.FirstOrDefault(b => Is(b.Value));
                if (match.Value != null)
                {
                    dialog.Click(match.Key);
                    return null;
                }
            }
            foreach (var dialog in AndroidHost.FormsDialogs.Reverse())
            {
                switch (dialog)
                {
                    case AlertArguments alert when Is(alert.Accept) || Is(alert.Cancel):
                        OnMain(() => alert.SetResult(Is(alert.Accept)));
                        return null;
                    case ActionSheetArguments sheet:
                        var choice = new[] { sheet.Destruction, sheet.Cancel }.Concat(sheet.Buttons ?? Enumerable.Empty<string>()).FirstOrDefault(Is);
                        if (choice == null) break;
                        OnMain(() => sheet.SetResult(choice));
                        return null;
                    case PromptArguments prompt when Is(prompt.Accept) || Is(prompt.Cancel):
                        OnMain(() => prompt.SetResult(Is(prompt.Accept) ? text ?? "" : null));
                        return null;
                }
            }
            var open = DeviceDialogs.Open.LastOrDefault();
            if (open != null && (Is(open.OkText) || Is(open.CancelText)))
            {
                DeviceDialogs.Answer(Is(open.OkText) ? open.OkText : open.CancelText, text);
                return null;
            }
            return "No open dialog has a button '" + rest + "'.";
        }

        string Quit()
        {
            OnMain(() =>
            {
                foreach (var activity in task.AsEnumerable().Reverse().ToList())
                    Destroy(activity);
            });
            return "Bye.";
        }

        // ---- plumbing ----

        /// <summary>Runs the action on the app's main thread and waits; what the app throws is reported, not fatal.</summary>
        void OnMain(Action action)
        {
            try
            {
                // Invoke blocks the calling thread until the action has run on the main looper. An
                // exception the app throws there is recorded as an error and reported, and the
                // command goes on.
                AndroidHost.MainLooper.Invoke(action);
            }
            catch (Exception e)
            {
                Error(e);
            }
        }

        void Error(Exception e)
        {
            lock (errors) errors.Add(e);
            Message("App error: " + e);
        }

        void Message(string message)
        {
            lock (messages) messages.Add(message);
        }

        void LoadPermissions()
        {
            var path = Path.Combine(dataDir, PermissionsFile);
            if (File.Exists(path))
                foreach (var permission in File.ReadAllLines(path).Where(l => l.Length > 0))
                    AndroidHost.GrantedPermissions.Add(permission);
            ShareGrants();
        }

        /// <summary>What Android granted, the Essentials permission checks see granted too (one permission store on a device).</summary>
        static void ShareGrants()
        {
            foreach (var permission in AndroidHost.GrantedPermissions)
                Xamarin.Essentials.Permissions.SetStatus(permission, Xamarin.Essentials.PermissionStatus.Granted);
        }

        /// <summary>The permissions the person granted stay granted across restarts, as on a device.</summary>
        void SavePermissions() => File.WriteAllLines(Path.Combine(dataDir, PermissionsFile), AndroidHost.GrantedPermissions.OrderBy(p => p));
    }

    /// <summary>A command the device cannot carry out as typed.</summary>
    sealed class CommandException : Exception
    {
        public CommandException(string message) : base(message) { }
    }
}
