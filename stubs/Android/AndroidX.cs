// Stand-in for the AndroidX libraries (Work, Core, AppCompat, Fragment, Concurrent) and Google's ListenableFuture
// as 003 calls them. WorkManager keeps unique work and runs it when the host asks.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Google.Common.Util.Concurrent;

namespace Google.Common.Util.Concurrent
{
    public interface IListenableFuture
    {
    }
}

namespace AndroidX.Concurrent.Futures
{
    public static class CallbackToFutureAdapter
    {
        /// <summary>Calls the resolver at once with a completer that completes the returned future.</summary>
        public static IListenableFuture GetFuture(IResolver callback)
        {
            var future = new Future();
            // AndroidX catches an exception thrown by AttachCompleter and fails the future with
            // it, but this stub lets that exception propagate out of GetFuture and discards the
            // returned tag.
            callback.AttachCompleter(new Completer(future));
            return future;
        }

        public interface IResolver
        {
            Java.Lang.Object AttachCompleter(Completer p0);
        }

        public sealed class Completer : Java.Lang.Object
        {
            readonly Future future;

            internal Completer(Future future) { this.future = future; }

            public bool Set(Java.Lang.Object value) => future.Source.TrySetResult(value);
        }

        internal sealed class Future : IListenableFuture
        {
            internal readonly TaskCompletionSource<Java.Lang.Object> Source = new TaskCompletionSource<Java.Lang.Object>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        internal static Task<Java.Lang.Object> AsTask(IListenableFuture future) => ((Future)future).Source.Task;
    }
}

namespace AndroidX.Work
{
    using AndroidX.Concurrent.Futures;

    public class WorkerParameters : Java.Lang.Object
    {
        public WorkerParameters(IEnumerable<string> tags) { Tags = tags.ToList(); }

        public ICollection<string> Tags { get; }
    }

    public abstract class ListenableWorker : Java.Lang.Object
    {
        protected ListenableWorker(Context context, WorkerParameters workerParams)
        {
            ApplicationContext = context; Parameters = workerParams;
        }

        public Context ApplicationContext { get; }
        public WorkerParameters Parameters { get; }

        public abstract IListenableFuture StartWork();

        public virtual void OnStopped() { }

        public class Result : Java.Lang.Object
        {
            Result(string name) { Name = name; }

            public string Name { get; }

            public static Result InvokeSuccess() => new Result("Success");
            public static Result InvokeRetry() => new Result("Retry");
            public static Result InvokeFailure() => new Result("Failure");

            public override string ToString() => Name;
        }
    }

    public abstract class Worker : ListenableWorker
    {
        protected Worker(Context context, WorkerParameters workerParams) : base(context, workerParams) { }

        public abstract Result DoWork();

        /// <summary>Runs DoWork on a pool thread, as WorkManager's executor does.</summary>
        public override IListenableFuture StartWork() =>
            CallbackToFutureAdapter.GetFuture(new Runner(this));

        sealed class Runner : Java.Lang.Object, CallbackToFutureAdapter.IResolver
        {
            readonly Worker worker;

            public Runner(Worker worker) { this.worker = worker; }

            public Java.Lang.Object AttachCompleter(CallbackToFutureAdapter.Completer completer)
            {
                Task.Run(() =>
                {
                    Result result;
                    try { result = worker.DoWork(); }
                    catch (System.Exception) { result = Result.InvokeFailure(); }
                    completer.Set(result);
                });
                return worker.GetType().Name;
            }
        }
    }

    public abstract class WorkRequest : Java.Lang.Object
    {
        internal WorkRequest(Type workerClass, IEnumerable<string> tags)
        {
            WorkerClass = workerClass; Tags = tags.ToList();
        }

        public Type WorkerClass { get; }
        public IReadOnlyList<string> Tags { get; }
    }

    public sealed class OneTimeWorkRequest : WorkRequest
    {
        OneTimeWorkRequest(Type workerClass, IEnumerable<string> tags) : base(workerClass, tags) { }

        public sealed class Builder : Java.Lang.Object
        {
            readonly Type workerClass;
            readonly List<string> tags = new List<string>();

            public Builder(Type workerClass)
            {
                this.workerClass = workerClass;
                tags.Add(workerClass.FullName);
            }

            public Builder AddTag(string tag)
            {
                tags.Add(tag);
                return this;
            }

            public OneTimeWorkRequest Build() => new OneTimeWorkRequest(workerClass, tags);
        }
    }

    public enum ExistingWorkPolicy { Replace = 0, Keep = 1, Append = 2 }

    public sealed class WorkContinuation : Java.Lang.Object
    {
        readonly WorkManager manager;
        readonly string name;
        readonly ExistingWorkPolicy policy;
        readonly OneTimeWorkRequest request;

        internal WorkContinuation(WorkManager manager, string name, ExistingWorkPolicy policy, OneTimeWorkRequest request)
        {
            this.manager = manager; this.name = name; this.policy = policy; this.request = request;
        }

        public void Enqueue() => manager.EnqueueUnique(name, policy, request);
    }

    /// <summary>Unique work by name, pending until the host runs it (RunPendingAsync).</summary>
    public sealed class WorkManager : Java.Lang.Object
    {
        static readonly WorkManager instance = new WorkManager();

        readonly Dictionary<string, OneTimeWorkRequest> pending = new Dictionary<string, OneTimeWorkRequest>();
        readonly HashSet<string> running = new HashSet<string>();

        public static WorkManager Instance => instance;

        public static WorkManager GetInstance(Context context) => instance;

        /// <summary>Pending unique work by name.</summary>
        public IReadOnlyDictionary<string, OneTimeWorkRequest> Pending { get { lock (pending) return new Dictionary<string, OneTimeWorkRequest>(pending); } }

        public WorkContinuation BeginUniqueWork(string uniqueWorkName, ExistingWorkPolicy existingWorkPolicy, OneTimeWorkRequest work) =>
            new WorkContinuation(this, uniqueWorkName, existingWorkPolicy, work);

        internal void EnqueueUnique(string name, ExistingWorkPolicy policy, OneTimeWorkRequest request)
        {
            lock (pending)
            {
                // Only Keep is honoured here, and Replace and Append both just overwrite the
                // pending request without touching work already running; WorkManager cancels the
                // existing work for Replace and chains the new work after it for Append.
                if (policy == ExistingWorkPolicy.Keep && (pending.ContainsKey(name) || running.Contains(name)))
                    return;
                pending[name] = request;
            }
        }

        /// <summary>
        /// Runs each pending unique work: creates its worker with (context, parameters carrying its tags), calls StartWork
        /// and waits for the future up to the timeout (then OnStopped). Work that returns Retry stays pending.
        /// Returns the result by name (null where it timed out).
        /// </summary>
        public async Task<IReadOnlyDictionary<string, ListenableWorker.Result>> RunPendingAsync(TimeSpan timeout)
        {
            List<KeyValuePair<string, OneTimeWorkRequest>> batch;
            lock (pending)
            {
                batch = pending.ToList();
                foreach (var item in batch) { pending.Remove(item.Key); running.Add(item.Key); }
            }
            var results = new Dictionary<string, ListenableWorker.Result>();
            foreach (var item in batch)
                results[item.Key] = await Run(item.Key, item.Value, timeout);
            return results;
        }

        /// <summary>Runs the pending unique work of that name alone, as RunPendingAsync runs each; null when none is pending or it timed out.</summary>
        public async Task<ListenableWorker.Result> RunAsync(string uniqueWorkName, TimeSpan timeout)
        {
            OneTimeWorkRequest request;
            lock (pending)
            {
                if (!pending.Remove(uniqueWorkName, out request)) return null;
                running.Add(uniqueWorkName);
            }
            return await Run(uniqueWorkName, request, timeout);
        }

        async Task<ListenableWorker.Result> Run(string name, OneTimeWorkRequest request, TimeSpan timeout)
        {
            try
            {
                var worker = (ListenableWorker)Activator.CreateInstance(request.WorkerClass, AndroidHost.Application, new WorkerParameters(request.Tags));
                var task = CallbackToFutureAdapter.AsTask(worker.StartWork());
                var result = await Task.WhenAny(task, Task.Delay(timeout)) == task ? (ListenableWorker.Result)task.Result : null;
                if (result == null) worker.OnStopped();
                // Retry puts the request back at once unless a newer request took the name;
                // WorkManager instead waits out the request's backoff delay before running it
                // again.
                if (result?.Name == "Retry")
                    lock (pending) if (!pending.ContainsKey(name)) pending[name] = request;
                return result;
            }
            finally
            {
                lock (pending) running.Remove(name);
            }
        }
    }
}

namespace AndroidX.Core.App
{
    public class NotificationCompat
    {
        public const int PriorityMax = 2;
        public const int DefaultAll = -1;
        public const int VisibilityPublic = 1;
        public const string CategoryAlarm = "alarm";

        public class Style : Java.Lang.Object
        {
            internal string Text;
        }

        public class BigTextStyle : Style
        {
            public BigTextStyle BigText(string cs)
            {
                Text = cs;
                return this;
            }
        }

        public class Builder : Java.Lang.Object
        {
            readonly Notification notification = new Notification();
            readonly List<Notification.Action> actions = new List<Notification.Action>();

            public Builder(Context context, string channelId) { notification.ChannelId = channelId; }

            public Builder SetSmallIcon(int icon) { notification.SmallIcon = icon; return this; }
            /// <summary>
            /// The icon is dropped in this stub; AndroidX stores it as the notification's large
            /// icon.
            /// </summary>
            public Builder SetLargeIcon(Android.Graphics.Bitmap icon) => this;
            public Builder SetStyle(Style style) { notification.BigText = style?.Text; return this; }
            public Builder SetContentTitle(string title) { notification.Title = title; return this; }
            public Builder SetContentText(string text) { notification.Text = text; return this; }
            public Builder SetPriority(int pri) { notification.Priority = pri; return this; }
            public Builder SetCategory(string category) { notification.Category = category; return this; }
            public Builder SetDefaults(int defaults) { notification.Defaults = defaults; return this; }
            public Builder SetGroup(string groupKey) { notification.Group = groupKey; return this; }
            public Builder SetAutoCancel(bool autoCancel) { notification.AutoCancel = autoCancel; return this; }
            public Builder SetVisibility(int visibility) { notification.Visibility = visibility; return this; }
            public Builder SetContentIntent(PendingIntent intent) { notification.ContentIntent = intent; return this; }
            public Builder SetDeleteIntent(PendingIntent intent) { notification.DeleteIntent = intent; return this; }
            public Builder SetTimeoutAfter(long durationMs) { notification.TimeoutAfter = durationMs; return this; }
            public Builder SetSound(Android.Net.Uri sound) { notification.Sound = sound; return this; }

            public Builder AddAction(int icon, string title, PendingIntent intent)
            {
                actions.Add(new Notification.Action(icon, title, intent));
                return this;
            }

            /// <summary>
            /// Each call returns the same Notification instance, so builder calls made after Build
            /// still change it; AndroidX builds a new Notification every time.
            /// </summary>
            public Notification Build()
            {
                notification.Actions = actions.ToList();
                if (notification.AutoCancel) notification.Flags |= NotificationFlags.AutoCancel;
                return notification;
            }
        }
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        /// <summary>
        /// Only permissions the host put in GrantedPermissions count; Android also grants normal
        /// permissions declared in the manifest at install, which this stub reports as denied until
        /// they are added.
        /// </summary>
        public static Permission CheckSelfPermission(Context context, string permission) =>
            AndroidHost.GrantedPermissions.Contains(permission) ? Permission.Granted : Permission.Denied;
    }
}

namespace AndroidX.Fragment.App
{
    public class Fragment : Java.Lang.Object
    {
        public FragmentActivity Activity { get; internal set; }
        public bool IsAdded => Activity != null;
        public string Tag { get; internal set; }

        internal virtual void Attach(FragmentActivity activity, string tag)
        {
            Activity = activity; Tag = tag;
        }

        internal virtual void Detach() => Activity = null;
    }

    /// <summary>Shows the dialog from OnCreateDialog when added.</summary>
    public class DialogFragment : Fragment
    {
        public Dialog Dialog { get; private set; }

        public bool Cancelable { get; set; } = true;

        public virtual Dialog OnCreateDialog(Bundle savedInstanceState) => new Dialog();

        internal override void Attach(FragmentActivity activity, string tag)
        {
            base.Attach(activity, tag);
            Dialog = OnCreateDialog(null);
            Dialog.SetCancelable(Cancelable);
            Dialog.Show();
        }

        public void DismissAllowingStateLoss()
        {
            Dialog?.Dismiss();
            Detach();
        }
    }

    public class FragmentActivity : Android.App.Activity
    {
        public FragmentManager SupportFragmentManager { get; }

        public FragmentActivity() { SupportFragmentManager = new FragmentManager(this); }
    }

    public class FragmentManager : Java.Lang.Object
    {
        readonly FragmentActivity activity;

        internal FragmentManager(FragmentActivity activity) { this.activity = activity; }

        public FragmentTransaction BeginTransaction() => new FragmentTransaction(activity);
    }

    /// <summary>Adds its fragments on the main thread after commit.</summary>
    public class FragmentTransaction : Java.Lang.Object
    {
        readonly FragmentActivity activity;
        readonly List<(Fragment Fragment, string Tag)> added = new List<(Fragment, string)>();

        internal FragmentTransaction(FragmentActivity activity) { this.activity = activity; }

        public FragmentTransaction Add(Fragment fragment, string tag)
        {
            added.Add((fragment, tag));
            return this;
        }

        public int CommitAllowingStateLoss()
        {
            AndroidHost.MainLooper.Post(() => { foreach (var (fragment, tag) in added) fragment.Attach(activity, tag); });
            // Always 0 here; AndroidX returns the back stack entry id, or a negative number when
            // the transaction was not added to the back stack.
            return 0;
        }
    }
}

namespace AndroidX.AppCompat.App
{
    using AndroidX.Fragment.App;

    public class AppCompatActivity : FragmentActivity
    {
    }

    public class AppCompatDialogFragment : DialogFragment
    {
    }

    public class AlertDialog : Android.App.Dialog
    {
        public class Builder
        {
            readonly AlertDialog dialog = new AlertDialog();

            public Builder(Context context) { }

            public Builder SetTitle(string title) { dialog.Title = title; return this; }

            public Builder SetView(View view) { dialog.View = view; return this; }

            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                dialog.buttons[-2] = (text, handler);
                return this;
            }

            /// <summary>
            /// Returns the same dialog on every call, so builder calls made afterwards still change
            /// it; AndroidX creates a new dialog each time.
            /// </summary>
            public AlertDialog Create() => dialog;
        }
    }
}
