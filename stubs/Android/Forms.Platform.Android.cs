// Stand-in for Xamarin.Forms.Platform.Android: Forms.Init, FormsAppCompatActivity, renderers and effects as 003
// calls them. Forms.Init sets Device.PlatformServices and the system resources so pages, bindings, navigation and
// alerts work with no renderer; FormsPlatform keeps the page on screen and sends it Appearing/Disappearing.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using AndroidX.AppCompat.App;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static Context Context { get; private set; }

        public static bool IsInitialized { get; private set; }

        public static void Init(Context activity, Bundle bundle)
        {
            Context = activity;
            if (IsInitialized)
                return;
            Device.PlatformServices = new AndroidPlatformServices();
            Device.Info = new AndroidDeviceInfo();
            // Every device counts as a tablet here, whereas Xamarin.Forms chooses Phone or Tablet
            // from the device's screen size.
            Device.SetIdiom(TargetIdiom.Tablet);
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
            FormsPlatform.SubscribeDialogs();
            IsInitialized = true;
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target) { }
    }

    sealed class AndroidPlatformServices : IPlatformServices
    {
        static readonly HttpClient http = new HttpClient();

        public bool IsInvokeRequired => !AndroidHost.MainLooper.IsCurrentThread;

        public string RuntimePlatform => Device.Android;

        /// <summary>
        /// Always Light, whereas Xamarin.Forms reads the system's night-mode setting and can report
        /// Dark.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => AndroidHost.MainLooper.Post(action);

        public Ticker CreateTicker() => new AndroidTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => Hex(SHA1.HashData(Encoding.UTF8.GetBytes(input)));

        public string GetMD5Hash(string input) => Hex(MD5.HashData(Encoding.UTF8.GetBytes(input)));

        static string Hex(byte[] bytes) => string.Concat(bytes.Select(b => b.ToString("x2")));

        /// <summary>Android's text sizes in sp.</summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 18;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Caption: return 12;
                case NamedSize.Header: return 96;
                case NamedSize.Subtitle: return 16;
                case NamedSize.Title: return 24;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            var response = await http.GetAsync(uri, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Throws on every call, whereas Xamarin.Forms returns the app's isolated storage, which
        /// its image sources use for caching.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("No renderer caches images here.");

        /// <summary>Opens the URI in another app: recorded as an ActionView intent.</summary>
        public void OpenUriAction(Uri uri) => AndroidHost.Application.StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(uri.ToString())));

        /// <summary>Calls the callback on the main thread every interval while it returns true.</summary>
        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => AndroidHost.MainLooper.Post(() =>
            {
                if (!callback()) timer.Dispose();
                else timer.Change(interval, Timeout.InfiniteTimeSpan);
            }), null, interval, Timeout.InfiniteTimeSpan);
        }

        public void QuitApplication() => (Forms.Context as Activity)?.Finish();

        /// <summary>Nothing is drawn, so native views take no room.</summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(Size.Zero);
    }

    sealed class AndroidTicker : Ticker
    {
        Timer timer;

        protected override void EnableTimer() =>
            timer = new Timer(_ => AndroidHost.MainLooper.Post(() => SendSignals()), null, 16, 16);

        protected override void DisableTimer()
        {
            timer?.Dispose();
            timer = null;
        }
    }

    /// <summary>A 1280x800 tablet at density 1.5.</summary>
    sealed class AndroidDeviceInfo : DeviceInfo
    {
        /// <summary>
        /// These are fixed numbers, whereas Xamarin.Forms reads the screen size and density from
        /// the display's metrics.
        /// </summary>
        public override Size PixelScreenSize => new Size(1920, 1200);
        public override Size ScaledScreenSize => new Size(1280, 800);
        public override double ScalingFactor => 1.5;
    }

    /// <summary>The Device.Styles text styles with Android's sizes.</summary>
    sealed class SystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            var resources = new ResourceDictionary();
            void Add(string key, NamedSize size) =>
                resources[key] = new Style(typeof(Label)) { Setters = { new Setter { Property = Label.FontSizeProperty, Value = Device.GetNamedSize(size, typeof(Label)) } } };
            Add(Device.Styles.TitleStyleKey, NamedSize.Large);
            Add(Device.Styles.SubtitleStyleKey, NamedSize.Medium);
            Add(Device.Styles.BodyStyleKey, NamedSize.Default);
            Add(Device.Styles.CaptionStyleKey, NamedSize.Small);
            Add(Device.Styles.ListItemTextStyleKey, NamedSize.Default);
            Add(Device.Styles.ListItemDetailTextStyleKey, NamedSize.Small);
            return resources;
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    using global::Android.Views;

    /// <summary>
    /// The page on screen (top modal page, else MainPage, down through navigation, tabs and flyout detail), kept as
    /// the Android platform keeps it: pages are platform-enabled as they join the app, and the page that comes on
    /// screen gets Appearing, the one that leaves Disappearing. DisplayAlert, DisplayActionSheet and
    /// DisplayPromptAsync land in AndroidHost.FormsDialogs.
    /// </summary>
    public static class FormsPlatform
    {
        static readonly object subscriber = new object();
        static Application application;
        static Page shownRoot, shownLeaf;

        /// <summary>The page on screen.</summary>
        public static Page CurrentPage => shownLeaf;

        /// <summary>Raised after the page on screen changed.</summary>
        public static event Action<Page> CurrentPageChanged;

        internal static void SubscribeDialogs()
        {
            MessagingCenter.Subscribe<Page, AlertArguments>(subscriber, Page.AlertSignalName, (page, args) => Show(args, args.Result.Task));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(subscriber, Page.ActionSheetSignalName, (page, args) => Show(args, args.Result.Task));
            MessagingCenter.Subscribe<Page, PromptArguments>(subscriber, Page.PromptSignalName, (page, args) => Show(args, args.Result.Task));
        }

        static void Show(object args, Task answered)
        {
            AndroidHost.RecordFormsDialog(args);
            answered.ContinueWith(_ => AndroidHost.FormsDialogAnswered(args), TaskContinuationOptions.ExecuteSynchronously);
        }

        internal static void Load(Application app)
        {
            application = app;
            Track(app);
            app.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(Application.MainPage)) Update(); };
            app.ModalPushed += (s, e) => { Track(e.Modal); Update(); };
            app.ModalPopped += (s, e) => Update();
            Update();
        }

        static void Track(Element element)
        {
            Enable(element);
            element.DescendantAdded += (s, e) => Enable(e.Element);
        }

        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<VisualElement, object> renderers =
            new System.Runtime.CompilerServices.ConditionalWeakTable<VisualElement, object>();

        /// <summary>The renderer the platform made for the element (the one an ExportRenderer names for its type), or null.</summary>
        public static object GetRenderer(VisualElement element) => renderers.TryGetValue(element, out var renderer) ? renderer : null;

        static void CreateRenderer(VisualElement element)
        {
            var type = Registrar.Registered.GetHandlerType(element.GetType());
            // Only elements whose type an ExportRenderer names get a renderer. Xamarin.Forms also
            // builds its own renderers for every other element, so GetRenderer returns null here
            // for a plain Label or Button.
            if (type == null || !typeof(global::Android.Views.View).IsAssignableFrom(type) || renderers.TryGetValue(element, out _))
                return;
            var renderer = Activator.CreateInstance(type);
            renderers.Add(element, renderer);
            type.GetMethod("SetElement").Invoke(renderer, new object[] { element });
        }

        static void Enable(Element element)
        {
            if (element is VisualElement visual)
            {
                visual.IsPlatformEnabled = true;
                CreateRenderer(visual);
            }
            if (element is NavigationPage navigation)
            {
                navigation.Pushed += (s, e) => Update();
                navigation.Popped += (s, e) => Update();
                navigation.PoppedToRoot += (s, e) => Update();
            }
            else if (element is MultiPage<Page> multi)
                multi.CurrentPageChanged += (s, e) => Update();
            else if (element is FlyoutPage flyout)
                flyout.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(FlyoutPage.Detail)) Update(); };
            foreach (var child in ((IElementController)element).LogicalChildren)
                Enable(child);
        }

        static void Update()
        {
            var root = application.NavigationProxy.ModalStack.LastOrDefault() ?? application.MainPage;
            var leaf = root;
            while (true)
            {
                var next = leaf is FlyoutPage flyout ? flyout.Detail : (leaf as IPageContainer<Page>)?.CurrentPage;
                if (next == null || next == leaf) break;
                leaf = next;
            }
            if (root == shownRoot && leaf == shownLeaf)
                return;
            if (root != shownRoot)
            {
                shownRoot?.SendDisappearing();
                root?.SendAppearing();
            }
            if (leaf != shownLeaf)
            {
                shownLeaf?.SendDisappearing();
                leaf?.SendAppearing();
            }
            shownRoot = root;
            shownLeaf = leaf;
            CurrentPageChanged?.Invoke(leaf);
        }

        /// <summary>The Back key as the platform handles it: the page on screen, then the modal stack.</summary>
        public static bool SendBackButtonPressed()
        {
            var modal = application?.NavigationProxy.ModalStack.LastOrDefault();
            if (modal != null)
            {
                if (!modal.SendBackButtonPressed())
                    application.MainPage.Navigation.PopModalAsync();
                return true;
            }
            return application?.MainPage?.SendBackButtonPressed() ?? false;
        }
    }

    public class FormsAppCompatActivity : AppCompatActivity
    {
        bool started;

        public static int TabLayoutResource { get; set; }
        public static int ToolbarResource { get; set; }

        /// <summary>Makes the app current and shows its pages; the app starts with the activity's first resume.</summary>
        protected void LoadApplication(Application application)
        {
            Application.Current = application;
            FormsPlatform.Load(application);
        }

        protected override void OnResume()
        {
            base.OnResume();
            if (Application.Current == null) return;
            if (!started) { started = true; Application.Current.SendStart(); }
            else Application.Current.SendResume();
        }

        protected override void OnPause()
        {
            // Sleep goes out on every pause here, whereas Xamarin.Forms sends it once the activity
            // stops.
            Application.Current?.SendSleep();
            base.OnPause();
        }
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement; NewElement = newElement;
        }

        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    public abstract class VisualElementRenderer<TElement> : ViewGroup where TElement : VisualElement
    {
        protected VisualElementRenderer() : base(Forms.Context) { }

        public TElement Element { get; private set; }

        /// <summary>Binds the renderer to its element (the host's call, as the platform makes renderers).</summary>
        public void SetElement(TElement element)
        {
            var old = Element;
            if (old != null) old.PropertyChanged -= OnElementPropertyChanged;
            Element = element;
            if (element != null) element.PropertyChanged += OnElementPropertyChanged;
            OnElementChanged(new ElementChangedEventArgs<TElement>(old, element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e) { }

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e) { }

        protected override void Dispose(bool disposing)
        {
            if (disposing) SetElement(null);
        }
    }

    public abstract class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView> where TView : Xamarin.Forms.View where TNativeView : global::Android.Views.View
    {
        protected ViewRenderer() { }

        public TNativeView Control { get; private set; }

        protected void SetNativeControl(TNativeView control)
        {
            Control = control;
            AddView(control);
        }
    }

    /// <summary>An effect on a native view; the platform sets Container and Control when it attaches one.</summary>
    public abstract class PlatformEffect : PlatformEffect<ViewGroup, global::Android.Views.View>
    {
    }

    public static class ColorExtensions
    {
        public static global::Android.Graphics.Color ToAndroid(this Color self) =>
            new global::Android.Graphics.Color((int)(self.R * 255), (int)(self.G * 255), (int)(self.B * 255), (int)(self.A * 255));
    }
}
