/*
 * Serves as the Xamarin.Forms application root. It builds the Autofac container, resolves app-wide
 * services, wires sign-out handling for unauthorized API responses and push-notification topic
 * observers, and drives start, sleep and resume. Launches and taps from notifications arrive
 * through the Open*OnAppResume methods. These either navigate at once through NavigateToAction or
 * park an id in a pending field that OnResume consumes. Navigation is split in two steps: App
 * selects the menu item, then raises Request* events that the pages subscribe to. The
 * parameterized constructor must run before any Resolve call, because it sets the static
 * Container.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing.Net.Mobile.Forms;
using Autofac;
using Plugin.Connectivity;
using Plugin.Connectivity.Abstractions;
using AlnoVio.Cross.ViewModels;
using AlnoVio.Core.Data;
using AlnoVio.Core.Services;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Cross.Views;
using PCLStorage;
using AlnoVio.Core;
using AlnoVio.Logging;
using AlnoVio.Core.Helpers;
using System.Threading.Tasks;
using Acr.UserDialogs;
using AlnoVio.Core.Resources;
using System.Collections.Generic;
using AlnoVio.Core.Models.PushNotification;
using AlnoVio.Core.Services.Responses;
using AlnoVio.Core.Diagnostics;
using AlnoVio.Core.Models;
using AlnoVio.Cross.Migration;
using AlnoVio.Cross.Shared;

namespace AlnoVio.Cross
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public abstract partial class App : Application, IApp
    {
        /// <summary>
        /// Yields null unless MainPage is a MasterDetailPage whose Detail is a NavigationPage, so
        /// callers test it for null before checking the page type.
        /// </summary>
        public Page CurrentPage => ((MainPage as MasterDetailPage)?.Detail as NavigationPage)?.CurrentPage;
        /// <summary>
        /// Static and shared by every App instance; starts at Account and is updated by
        /// PageSelectionChanged.
        /// </summary>
        public static PageType SelectedPage { get; set; } = PageType.Account;

        /// <summary>
        /// Set only in the parameterized constructor. Resolve&lt;T&gt; reads it, so any Resolve
        /// call made before that constructor builds it fails.
        /// </summary>
        public static Autofac.IContainer Container;

        /// <summary>
        /// Pending navigation targets parked by the Open*OnAppResume methods when they do not open
        /// immediately. Zero means none, and NavigateToAction clears the one it handles. OnResume
        /// checks them in the order checklist, timed log, message, alert and handles only the first
        /// non-zero one.
        /// </summary>
        private int _checklistId = 0;
        private int _timedLogId = 0;
        private int _messageId = 0;
        private int _alertId = 0;

        /// <summary>
        /// Filled by ResolveServices, which many entry points call again before use. These stay
        /// populated whichever of the constructor, OnStart, a resume or a notification handler runs
        /// first.
        /// </summary>
        private ISettingsService settings;
        private IMigrationManager migrationService;
        private IChecklistService checklistService;
        private IAssessmentService assessmentService;
        private IDialogService dialogService;
        private ILocalizationService localizationService;
        private ICustomerTaskResponseService taskService;
        private IBluetoothService bluetoothService;
        private IDeviceInfoService deviceInfoService;
        private IBackgroundService backgroundService;
        private IMaintenanceService maintenanceService;
        private ISystemTimeService systemTimeService;
        private ITimeService timeService;
        private INotificationService notification;
        private IPushNotificationRegistrationService pnRegistration;
        private IPushNotificationMessagingService pushNotificationService;

        //Notification PN Subscriptions - tied to app so the notifications keep coming always
        private NotificationObserver _systemObserver;
        /// <summary>
        /// Kept as fields so each observer and its OnMessageReceived subscription stay referenced
        /// while the app lives. The organization and tablet observers are unregistered before they
        /// are replaced.
        /// </summary>
        private NotificationObserver _alertObserver;
        private NotificationObserver _alertOrganizationObserver;
        private NotificationObserver _alertTabletObserver;
        /// <summary>
        /// A value of -1 means no message is waiting. The constructor stores a launch message id
        /// here, and CustomerMessageDefinitionsCompleted consumes it and resets it.
        /// </summary>
        int _currentMessageId = -1;
        
        //Start up fix
        private DateTime lastResume;
        /// <summary>
        /// OnResume ignores a resume that comes less than 5000 ms after the last accepted one.
        /// lastResume starts at DateTime.MinValue, so the first resume of a process always passes.
        /// </summary>
        const int MinResumeDiffMS = 5000; //Debounce Resume event


        #region Constructors

        /// <summary>
        /// Builds no container and leaves MainThreadIdentifier null. When only this constructor
        /// runs, RunOnMainThread executes actions inline and Resolve&lt;T&gt; has no Container.
        /// </summary>
        protected App()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Applies the system culture twice: once as the general locale, and once, from
        /// GetSystemCultureInfo(false), as the locale for temperatures. It calls Resolve&lt;T&gt;,
        /// so it can only run after the constructor has built the container; Start repeats it as a
        /// startup step.
        /// </summary>
        private void InitLocale()
        {
            var localeService = Resolve<ILocalizationService>();
            var ci = localeService.GetSystemCultureInfo();
            localeService.SetLocale(ci);

            var ci_temp = localeService.GetSystemCultureInfo(false);
            localeService.SetLocaleForTemperature(ci_temp);
        }

        //Service Resolutions we need on App-Level
        private void ResolveServices()
        {
            // Reassigns every field from the service locator on each call. Calling it again is how
            // each entry point makes sure the fields are set before it uses them.
            settings = Services.ServiceLocator.Current.Settings;
            migrationService = Services.ServiceLocator.Current.Resolve<IMigrationManager>();
            checklistService = Services.ServiceLocator.Current.Resolve<IChecklistService>();
            assessmentService = Services.ServiceLocator.Current.Resolve<IAssessmentService>();
            dialogService = Services.ServiceLocator.Current.Resolve<IDialogService>();
            localizationService = Services.ServiceLocator.Current.Resolve<ILocalizationService>();
            taskService = Services.ServiceLocator.Current.Resolve<ICustomerTaskResponseService>();
            bluetoothService = Services.ServiceLocator.Current.Resolve<IBluetoothService>();
            deviceInfoService = Services.ServiceLocator.Current.Resolve<IDeviceInfoService>();
            backgroundService = Services.ServiceLocator.Current.Resolve<IBackgroundService>();
            maintenanceService = Services.ServiceLocator.Current.Resolve<IMaintenanceService>();
            systemTimeService = Services.ServiceLocator.Current.Resolve<ISystemTimeService>();
            timeService = Services.ServiceLocator.Current.Resolve<ITimeService>();
            pushNotificationService = Services.ServiceLocator.Current.Resolve<IPushNotificationMessagingService>();
            notification = Services.ServiceLocator.Current.Resolve<INotificationService>();
            pnRegistration = Services.ServiceLocator.Current.Resolve<IPushNotificationRegistrationService>();
            Logger.Info("Resolved Services On App-level...");
        }

        /// <summary>
        /// Records the UI thread id for RunOnMainThread, then sets up the container, locale,
        /// services and API unauthorized handlers in that order, and finally acts on the launch
        /// ids. Each positive id opens its target straight away instead of waiting for OnResume.
        /// </summary>
        protected App(int mainThreadIdentifier, int checklistId = 0, int timedLogId = 0, int messageId = 0)
        {
            MainThreadIdentifier = mainThreadIdentifier;
            Logger.Info($"Launched from App() - checklistId: {checklistId}, timedLogId: {timedLogId}, messageId: {messageId}");
            // True only when neither a checklist nor a timed log launched the app. For example,
            // checklistId 12 gives false, and all ids at 0 give true; a message id has no effect
            // on it.
            ShouldSyncOnStart = (checklistId <= 0 && !(timedLogId > 0));
            var builder = new ContainerBuilder();
            // The container has to exist before InitLocale, because InitLocale goes through
            // Resolve<T> and therefore reads Container.
            ConfigureDependencies(builder);
            Container = builder.Build();
            
            InitLocale();
            //Autofac dependencies ocurring, was going to break out to seperate function, but ran into problems
            //with Interface declarations at class definition :(
            InitializeComponent();
            
            //Resolve services we need at the app level. 
            ResolveServices();
            // The app counts as signed in when the stored tokens are valid or the saved account
            // settings for this platform are valid. userOrAccountChanged is false, so
            // DispatchAuthenticationChanged does not set up organization push topics here.
            var AppIsAuthenticated = (Services.ServiceLocator.Current.Settings.IsTokensValid() || Services.ServiceLocator.Current.Settings.GetAccountSettings(deviceInfoService?.Platform).IsValid);
            DispatchAuthenticationChanged(AppIsAuthenticated, false);

            // Relies on the IApiDataService registration being the concrete ApiDataService, as
            // ConfigureDependencies registers it; the calls below use the cast result directly.
            var dataService = Services.ServiceLocator.Current.Resolve<IApiDataService>() as ApiDataService;

            settings = Services.ServiceLocator.Current.Settings;

            // Logs the auth, midpoint and refresh expirations of the stored token in both UTC and
            // local time. Nothing is logged when no token is stored.
            var token = settings.GetUserToken();
            if (token != null)
            {
                var exp = token.AuthTokenExpiration;
                var refr_exp = token.RefreshTokenExpiration;
                var mid_exp = token.MidPointExpiration;
                var auth = token.AuthToken;
                var refr = token.RefreshToken;
                Logger.Info($"Current token expiration (utc): {exp.ToUniversalTime()} local: {exp.ToLocalTime()}");
                Logger.Info($"Current token midpoint expiration (utc): {mid_exp.ToUniversalTime()} local: {mid_exp.ToLocalTime()}");
                Logger.Info($"current refresh token expiration on (utc): {refr_exp.ToUniversalTime()} local: {refr_exp.ToLocalTime()}");
            }

            // Handed to the data service as its reaction to unauthorized responses: it shows the
            // auth error alert, then reports the app as signed out.
            dataService.SetupV3ApiDataService(async () =>
            {
                Logger.Info("Received unauthorized error while communicating with API - automatically signing out.");
                await dialogService.DisplayAlertAsync(AlnoVio.Core.Resources.AppResources.AuthError, null,
                        AlnoVio.Core.Resources.AppResources.OkButtonLabel);

                DispatchAuthenticationChanged(false, false);
            });

            // The fuller sign-out path. After the alert it wipes the stored username, password,
            // account name and assessment flag for this platform, cancels scheduled notifications
            // and ends any running sync. Only then does it report signed-out, so sign-in starts
            // with no saved credentials.
            dataService.UnauthorizedHandlingDelegate += async () =>
            {
                Logger.Info("Received unauthorized error while communicating with API - automatically signing out.");
                await dialogService.DisplayAlertAsync(AlnoVio.Core.Resources.AppResources.AuthError, null,
                        AlnoVio.Core.Resources.AppResources.OkButtonLabel);

                //Clean username/password on sign out
                settings.AddOrUpdate(SettingsKeys.Username(Xamarin.Forms.Device.RuntimePlatform), null, (string)null);
                settings.AddOrUpdate(SettingsKeys.Password(Xamarin.Forms.Device.RuntimePlatform), null, (string)null);

                //Clean AccountName and its assessment access on sign out
                settings.AddOrUpdate("AccountName", null, (string)null);
                settings.AddOrUpdate(SettingsKeys.IsAssessmentUser, false);

                //Cancel any notifications that exist for this user's account
                Services.ServiceLocator.Current.Resolve<IMaintenanceService>().CancelNotifications();

                // Ends the sync state so that IsSyncing becomes false and
                // OnSynchronizationCompleted listeners are not left waiting after the sign-out.
                if (IsSyncing)
                {
                    DispatchSynchronizationCompleted();
                }

                DispatchAuthenticationChanged(false, false);
            };

            // A launch from a checklist notification navigates now. OpenChecklistOnAppResume still
            // parks the id if its persisted open-request flag is set.
            if (checklistId > 0)
            {
                OpenChecklistOnAppResume(checklistId, openImmediately: true);
            }

            if (timedLogId > 0)
            {
                OpenTimedLogOnAppResume(timedLogId, openImmediately: true);
            }

            if (messageId > 0)
            {
                Logger.Info("RequestOpenMessage()");
                // The id is parked in _currentMessageId and opened from the RefreshMessages
                // callback, once the message definitions have been pulled.
                _currentMessageId = messageId;
                Logger.Info($"Requesting to open message {messageId} on Application.Current");

                AlnoVio.Cross.Services.PushNotificationRegistrationProcess.RefreshMessages(CustomerMessageDefinitionsCompleted);
            }

            // From here on, every DispatchTimeZoneChanged call cancels and reschedules
            // notifications. The following line also makes ConnectivityChanged run on every
            // network change.
            OnTimeZoneChanged += App_OnTimeZoneChanged;

            // Register to connectivity changes
            CrossConnectivity.Current.ConnectivityChanged += ConnectivityChanged;
        }

        /// <summary>
        /// Runs whether or not the refresh succeeded; taskResult is only logged. It opens the
        /// parked message immediately and resets the field to -1, so a repeated callback logs an
        /// error instead of opening the message twice.
        /// </summary>
        private void CustomerMessageDefinitionsCompleted(bool taskResult)
        {
            Logger.Info($"PullCustomerMessageDefinitions have completed. Result: {taskResult}");
            
            if(_currentMessageId < 0)
            {
                Logger.Error("Unable to open message. No id found for index < 0.");
                return;
            }
            else
            {
                OpenMessageOnAppResume(_currentMessageId, true);
                _currentMessageId = -1;
            }
        }

        /// <summary>
        /// Displays the migration page modally.
        /// </summary>
        /// <returns>The migration page.</returns>
        public async Task ShowLegacyDataMigrationPage()
        {
            // Does nothing unless MainPage is a MasterDetailPage. The direct cast below requires
            // its Detail to be a NavigationPage.
            var masterPage = MainPage as MasterDetailPage;
            if (masterPage == null)
                return;

            var page = (NavigationPage)masterPage.Detail;
            if (page != null)
            {
                //Push modal page over master detail mainpage layout.
                await page.Navigation.PushModalAsync(new LegacyDatabaseMigrationPage());
            }
            return;
        }

        #endregion
   
        #region Dependency configuration

        /// <summary>
        /// View models use Autofac's default per-dependency lifetime, so each resolve gives a new
        /// instance. The data, settings and domain services are SingleInstance and shared across
        /// the app. Because the method is virtual, an override that does not call the base drops
        /// all of these registrations.
        /// </summary>
        protected virtual void ConfigureDependencies(ContainerBuilder builder)
        {
            // Registers this running App as IApp, so any component that depends on IApp receives
            // this instance and its events.
            builder.Register(context => this).As<IApp>().SingleInstance();

            builder.RegisterType<NavMenuViewModel>();
            builder.RegisterType<AccountSettingsViewModel>();
            builder.RegisterType<DashboardViewModel>();
            builder.RegisterType<AssessmentLocationViewModel>();
            builder.RegisterType<AssessmentQuestionsViewModel>();
            builder.RegisterType<AssessmentSelectionViewModel>();
            builder.RegisterType<AssessmentCategoryViewModel>();
            builder.RegisterType<AssessmentWizardViewModel>();
            builder.RegisterType<AssessmentDraftSummaryViewModel>();
            builder.RegisterType<HelpViewModel>();
            builder.RegisterType<UtilityViewModel>();
            builder.RegisterType<ChecklistSelectionViewModel>();
            builder.RegisterType<ChecklistValueViewModel>();
            builder.RegisterType<ChecklistViewModel>();
            builder.RegisterType<ChecklistWizardViewModel>();
            builder.RegisterType<CorrectiveActionViewModel>();
            builder.RegisterType<TimedLogSelectionViewModel>();
            builder.RegisterType<TimedLogStartViewModel>();
            builder.RegisterType<TimedLogTaskEntryViewModel>();
            builder.RegisterType<TaskSelectionViewModel>();
            builder.RegisterType<TaskViewModel>();
            builder.RegisterType<MessageSelectionViewModel>();
            builder.RegisterType<MessageViewModel>();
            builder.RegisterType<ProbeSettingsViewModel>();
            builder.RegisterType<DataEntryTextViewModel>();
            builder.RegisterType<DataEntryBooleanViewModel>();
            builder.RegisterType<DataEntryPhotoViewModel>();
            builder.RegisterType<DataEntrySignatureViewModel>();
            builder.RegisterType<DataEntryProbeViewModel>();
            builder.RegisterType<DataEntryManualTempViewModel>();
            builder.RegisterType<DataEntryMultipleChoiceViewModel>();
            builder.RegisterType<DataEntryNumericViewModel>();
            builder.RegisterType<SettingsViewModel>();
            builder.RegisterType<DebugModeViewModel>();
            builder.RegisterType<LegacyDatabaseMigrationViewModel>();
            builder.RegisterType<AlertViewModel>();
            

            //Primary CM database (H2 replacement)
            builder.RegisterType<SqliteRensaZaDatabase>().As<IRensaZaDatabase>().SingleInstance();
            //Logging db & abstraction, manages logger instance registrations
            builder.RegisterType<Core.Data.SqliteLoggingDatabase>().As<ILogger>().As<ILogger>().SingleInstance();
            // By default Autofac hands out the last registration made for a service. A plain
            // Resolve<ILogger> therefore yields Logger.Current rather than the SQLite logging
            // database.
            builder.Register(c => Logger.Current).As<ILogger>(); //Bind to static logger reference as new abstracted architecture does not directly contain a logger instance reference.

            builder.RegisterType<Cross.Migration.Migrations>().As<IMigrations>().SingleInstance();
            builder.RegisterType<AlnoVio.Cross.Migration.MigrationManager>().As<IMigrationManager>().SingleInstance();

            // Resolved on each request from the PCLStorage FileSystem.Current static.
            builder.Register(context => FileSystem.Current).As<IFileSystem>();

            builder.RegisterType<SettingsService>().As<ISettingsService>().SingleInstance();
            builder.RegisterType<ApiClient>().As<IApiClient>().SingleInstance();
            builder.RegisterType<ApiDataCache>().As<IApiDataCache>().SingleInstance();
            builder.RegisterType<ApiDataService>().As<IApiDataService>().SingleInstance();
            builder.RegisterType<ChecklistService>().As<IChecklistService>().SingleInstance();
            builder.RegisterType<AssessmentService>().As<IAssessmentService>().SingleInstance();
            builder.RegisterType<CustomerInfoService>().As<ICustomerInfoService>().SingleInstance();
            builder.RegisterType<MaintenanceService>().As<IMaintenanceService>().SingleInstance();
            builder.RegisterType<TimedLogService>().As<ITimedLogService>().SingleInstance();

            builder.RegisterType<TimeLogger>().AsSelf().SingleInstance();

            builder.RegisterType<TimeService>().As<ITimeService>().SingleInstance();
            builder.RegisterType<DialogService>().As<IDialogService>().SingleInstance();
            builder.RegisterType<StringService>().As<IStringService>().SingleInstance();
            builder.RegisterType<AuthenticationService>().As<IAuthenticationService>().SingleInstance();
            builder.RegisterType<CustomerTaskResponseService>().As<ICustomerTaskResponseService>().SingleInstance();
            builder.RegisterType<MessageService>().As<IMessageService>().SingleInstance();

            //Register Migrations
            Migrations.ConfigureMigrationDependencies(builder);
        }

        /// <summary>
        /// A static shortcut to the container. It fails if it is called before the parameterized
        /// constructor has built Container.
        /// </summary>
        public static T Resolve<T>()
        {
            return Container.Resolve<T>();
        }
        #endregion

        #region Resume navigation

        /// <summary>
        /// Runs the on main thread.
        /// </summary>
        /// <param name="action">Action.</param>
        public static void RunOnMainThread(Action action)
        {
            // When no main-thread id was recorded, the action runs inline on whatever thread
            // called it. Otherwise, a call from another thread is posted with
            // BeginInvokeOnMainThread and returns before the action runs. A call already on the
            // main thread runs synchronously.
            if (MainThreadIdentifier.HasValue)
            {
                var currentId = Environment.CurrentManagedThreadId;

                if (currentId != MainThreadIdentifier.Value)
                {
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(action);
                    return;
                }
            }

            action();
        }

        // Most method calls to this function are from notification interrupts. This sets up the app to navigate to the checklist
        // after OnResume() is fully triggered and all checklists are loaded. Then the app forwards this ID (_checklistId) for consumption
        public void OpenChecklistOnAppResume(int checklistId, bool openImmediately = false)
        {
            Logger.Info("[App] App.OpenChecklistOnResume()");
            ResolveServices();
            settings = Services.ServiceLocator.Current.Resolve<ISettingsService>();
            // The in-progress flag is a persisted setting; OnStart resets it and
            // RequestOpenChecklist reads it. While it is true, even an immediate request is parked
            // in _checklistId for the next OnResume.
            var listReqInProgress = settings.GetBool("ChecklsitOpenRequestInProgress", false);

            if (openImmediately && !listReqInProgress)
            {
                NavigateToAction(PageType.Checklist, checklistId);
            }
            else
            {
                _checklistId = checklistId;
            }
        }

        public void OpenTimedLogOnAppResume(int timedLogId, bool openImmediately = false)
        {
            // An immediate request navigates now. Otherwise the id waits in _timedLogId until
            // OnResume, which only reaches it when no checklist id is pending.
            if (openImmediately)
            {
                ResolveServices();
                NavigateToAction(PageType.TimedLogs, timedLogId);
            }
            else
            {
                _timedLogId = timedLogId;
            }
        }

        public void OpenAlertOnAppResume(int alertId, bool openImmediately = false)
        {
            // In the immediate case the alert id is not kept. Only the deferred path stores it,
            // and OnResume later sends it through the Alerts case of NavigateToAction.
            if (openImmediately)
            {
                //This spot is only valid on iOS. Don't try to load something you don't have at your disposal. Route user to dashboard
                //and if they want to view alert - they can on-demand.
                ResolveServices();
                NavigateToAction(PageType.Dashboard, 0);
            }
            else
            {
                _alertId = alertId;
            }
        }

        public void OpenAlertStringOnAppResult(string title, string body, bool openImmediately = false)
        {
            // Unlike the id-based variants, nothing is stored when openImmediately is false, so a
            // title and body are shown only through an immediate request.
            if (openImmediately)
            {
                Logger.Info("App.RunOnMainThread");
                ResolveServices();
                // Switches the menu to Alerts and then raises the string alert event, both on the
                // UI thread.
                RunOnMainThread(() =>
                {
                    if (Xamarin.Forms.Application.Current.MainPage is MainPage mainPage)
                    {
                        mainPage.SelectItem(PageType.Alerts);
                        mainPage.IsPresented = false;
                    }
                    RequestOpenAlert(title, body, refresh: false);
                });
                Logger.Info("App.RunOnMainThread completed");
            }
        }

        public void OpenMessageOnAppResume(int messageId, bool openImmediately = false)
        {
            // OnResume reaches _messageId only when no checklist or timed log id is pending.
            if (openImmediately)
            {
                ResolveServices();
                NavigateToAction(PageType.Messages, messageId);
            }
            else
            {
                _messageId = messageId;
            }
        }

        #endregion

        #region Application lifecycle handlers

        /// <summary>
        /// Handle when your app starts...initializing fresh instance
        /// </summary>
        protected override void OnStart()
        {
            // Handle when your app starts
            base.OnStart();
            var settingsGetString = Services.ServiceLocator.Current.Settings.GetString("CustomerName", null);

            // Logs the clock state before the refresh below, so the log shows the status as it
            // stood at launch.
            LogSystemTimeStatus();

            // Has to run before the clock check, because systemTimeService and timeService are
            // fields that it fills.
            ResolveServices();

            //If the system clock is invalid, update the time service now, in case this device was shut down
            if (systemTimeService.Status == SystemTimeStatus.Unknown)
            {
                Logger.Info("System clock is unknown, refreshing time service...");
                timeService.Refresh();
            }
            //Refresh time on iOs when entering. Android is handled in OnResume?
            else if (Device.RuntimePlatform == "iOS")
            {
                // Because this is an else-if after the Unknown case, iOS refreshes the time
                // service exactly once on every start, whatever the clock status.
                timeService.Refresh();
            }

            CheckForApiDataFolder();
            // Initializes the native SQLite provider used through SQLitePCLRaw.
            SQLitePCL.Batteries.Init();
            LogRamUsage();
            var s = Services.ServiceLocator.Current.Settings;
            // The open-request flag is persisted. A true value left by an earlier run would keep
            // OpenChecklistOnAppResume and RequestOpenChecklist from opening checklists, so each
            // launch starts with it false. ChecklistUpkeepInProgress is cleared the same way.
            s?.AddOrUpdate("ChecklistUpkeepInProgress", false);
            s?.AddOrUpdate("ChecklsitOpenRequestInProgress", false);
            var credentials = s?.GetCredentials(deviceInfoService.Platform);
            // Treated as signed in when the stored credentials for this platform are valid, or
            // when the tokens are valid.
            var newLogin = ((credentials != null && credentials.Valid()) || Services.ServiceLocator.Current.Settings.IsTokensValid());

            //initialize start if on iOS, iOS does not automatically resume app properly where Android does
            if (newLogin && Device.RuntimePlatform == "iOS")
            {
                // Start runs fire-and-forget here. The empty continuation lets OnStart return at
                // once, without waiting for or observing exceptions from the startup steps.
                Start().ContinueWith(t => { });
            }

            // Runs on every start, signed in or not, so the alerts, system and messaging topics
            // are observed even before login.
            SetupPushNotifications();
        }

    

        protected override void OnSleep()
        {
            Logger.Info("Application going to sleep...");
            // Resolves its services locally; the Bluetooth field that OnResume uses is a separate
            // reference.
            var maintainService = Services.ServiceLocator.Current.Resolve<IMaintenanceService>();

            var bluetoothService = Services.ServiceLocator.Current.Resolve<IBluetoothService>();
            //shut down probe notifications so remote probe can power down
            bluetoothService?.PauseProbeNotifications();
            bluetoothService?.Stop();

            // A sync is scheduled on every sleep. OnResume schedules another one, unless it
            // returns early to handle a navigation.
            maintainService.ScheduleSync();

        }

        /// <summary>
        /// Selects the page for pageType in the master menu, closes the drawer and raises the
        /// matching Request* event, all on the UI thread. The pending id field is cleared straight
        /// away, even when the work was only posted to the UI thread. Returns true for the five
        /// handled page types and false for any other; OnResume uses this to decide whether to skip
        /// its refresh work.
        /// </summary>
        bool NavigateToAction(PageType pageType, int id)
        {
            //Unlock probe selection for resume
            Services.ServiceLocator.Current.Settings?.AddOrUpdate("ProbeSelectionActive", false);

            switch (pageType)
            {
                case PageType.Checklist:
                    RunOnMainThread(() =>
                    {
                        Logger.Info("[App.NavigateToAction] Is MainPage? {0}", Xamarin.Forms.Application.Current.MainPage is MainPage);
                        if (Xamarin.Forms.Application.Current.MainPage is MainPage mainPage)
                        {
                            mainPage.SelectItem(pageType);
                            mainPage.IsPresented = false;
                        }
                        // refresh: false is passed on to listeners. RequestOpenChecklist may still
                        // drop the request when its persisted open-request flag is set.
                        RequestOpenChecklist(id, refresh: false);
                    });
                    _checklistId = 0;
                    return true;
                // Dashboard only switches the menu item. No open event is raised, so the id
                // argument has no effect in this case.
                case PageType.Dashboard:
                    RunOnMainThread(() =>
                    {
                        Logger.Info("[App.NavigateToAction] Is MainPage? {0}", Xamarin.Forms.Application.Current.MainPage is MainPage);
                        if (Xamarin.Forms.Application.Current.MainPage is MainPage mainPage)
                        {
                            mainPage.SelectItem(pageType);
                            mainPage.IsPresented = false;
                        }
                    });
                    _checklistId = 0;
                    return true;
                case PageType.TimedLogs:
                    RunOnMainThread(() =>
                    {
                        if (Xamarin.Forms.Application.Current.MainPage is MainPage mainPage)
                        {
                            mainPage.SelectItem(pageType);
                            mainPage.IsPresented = false;
                        }
                        RequestOpenTimedLog(id, refresh: false);
                    });
                    _timedLogId = 0;
                    return true;
                case PageType.Messages:
                    RunOnMainThread(() =>
                    {
                        if (Xamarin.Forms.Application.Current.MainPage is MainPage mainPage)
                        {
                            mainPage.SelectItem(pageType);
                            mainPage.IsPresented = false;
                        }
                        RequestOpenMessage(id, refresh: false);
                    });
                    _messageId = 0;
                    return true;
                case PageType.Alerts:
                    RunOnMainThread(() =>
                    {
                        if (Xamarin.Forms.Application.Current.MainPage is MainPage mainPage)
                        {
                            mainPage.SelectItem(pageType);
                            mainPage.IsPresented = false;
                        }
                        // Calls the int overload of RequestOpenAlert, so subscribers to
                        // OnAlertOpenRequested receive it, not those of the string variant.
                        RequestOpenAlert(id, refresh: false);
                    });
                    _alertId = 0;
                    return true;
                default:
                break;
            }
            return false;

        }

        /// <summary>
        /// First debounces duplicate resume events from the OS and restarts Bluetooth probe
        /// monitoring. It then either handles one pending navigation and stops, or runs the full
        /// refresh sequence: clock and expiry checks, list polling, page refreshes and sync
        /// scheduling.
        /// </summary>
        protected override void OnResume()
        {
            Logger.Info("[App] Application resuming...");

            // Example: a resume 3 s after the last accepted one gives 3000 ms, which is below
            // 5000, so it is skipped and lastResume stays unchanged. A resume 6 s later proceeds
            // and restarts the timer.
            TimeSpan resumeDiff = DateTime.Now - lastResume;
            if (resumeDiff.TotalMilliseconds < MinResumeDiffMS)
            {
                Logger.Info("[App] OnResume Duplication from the OS, skipping resume");
                return;
            }
            //Start timer
            lastResume = DateTime.Now;

            LogSystemTimeStatus();

            //Resume Bluetooth Connection Monitor
            bluetoothService?.ResumeProbeNotifications();
            bluetoothService?.WakeUp();

            var navigateToAction = false;

            //setup resume to checklist if needed
            if (_checklistId > 0)
            {
                // Only the first pending id in the order checklist, timed log, message, alert is
                // handled per resume. The other fields keep their values for a later resume.
                navigateToAction = NavigateToAction(PageType.Checklist, _checklistId);
            }
            else if (_timedLogId > 0)
            {
                navigateToAction = NavigateToAction(PageType.TimedLogs, _timedLogId);
            }
            else if (_messageId > 0)
            {
                navigateToAction = NavigateToAction(PageType.Messages, _messageId);
            }
            else if (_alertId > 0)
            {
                navigateToAction = NavigateToAction(PageType.Alerts, _alertId);
            }

            // After a navigation, none of the checks and refreshes below run on this resume, and
            // that includes ScheduleSync.
            if (navigateToAction)
            {
                return;
            }

            // CheckForExpiredChecklist, CheckForExpiredTimedLog and ListChanges are async void.
            // Each continues after its first await while the synchronous refreshes that follow
            // run, and OnResume does not wait for any of them.
            CheckForApiDataFolder();
            CheckForExpiredChecklist();
            CheckForExpiredTimedLog();
            ListChanges();
            RefreshChecklists();
            RefreshChecklistProbes();
            RefreshAssessments();
            maintenanceService.ScheduleSync();

            if (Device.RuntimePlatform == "iOS")
            {
                // RequestOpenChecklist stores DelayedChecklistId only on iOS, so only iOS reopens
                // that checklist here.
                var delayedChecklistId = settings.GetInt("DelayedChecklistId", 0);
                if (delayedChecklistId > 0)
                {
                    Logger.Info($"[App] Loading previously Requested Checklist for id: {delayedChecklistId}");
                    NavigateToAction(PageType.Checklist, delayedChecklistId);
                }
            }
        }

        // Log the basic output from the iniital start up stage of system time. This gives us info about the state of the system time before we probe or inspect it
        // at other points during runtime.
        void LogSystemTimeStatus()
        {
            var status = Services.ServiceLocator.Current.Resolve<ISystemTimeService>().Status;
            // Any status other than Invalid or Valid, including enum values added later, goes
            // through the default branch and is logged as unknown.
            switch (status)
            {
                case SystemTimeStatus.Invalid:
                    Logger.Warn("[App] System clock is INVALID.");
                    break;
                case SystemTimeStatus.Valid:
                    Logger.Info("[App] System clock is VALID.");
                    break;
                case SystemTimeStatus.Unknown:
                default:
                    Logger.Warn("[App] System clock status is UNKNOWN.");
                    break;
            }
        }

        /// <summary>
        /// Logs RAM Usage on Application start or resume
        /// </summary>
        void LogRamUsage()
        {
            // Re-resolves the device info service into the field before using it. A negative
            // AvailableRam marks the RAM figures as unsupported. The other figures are printed
            // with at most two decimals, so 123.456 MB appears as 123.46.
            deviceInfoService = Services.ServiceLocator.Current.Resolve<IDeviceInfoService>();
            var diag = deviceInfoService?.GetDeviceDiagnostics();

            if (deviceInfoService == null)
                Logger.Warn("Could not poll device info service!");

            if (diag == null)
                Logger.Warn("Could not get Device Diagnostics!");

            //Not Supported
            if (diag == null || diag.AvailableRam < 0)
            {
                Logger.Info("Device RAM Information Not Available [<0]");
                return;
            }

            Logger.Info("Debug Native Heap Usage: {0:0.##} MB allocated of {1:0.##} MB ({2:0.##} MB free)",
                diag.AllocatedRam, diag.AvailableRam, diag.FreeRam);

            Logger.Info("Memory Usage: {0:0.##} MB", diag.UsedRam);
        }

        /// <summary>
        /// Finds the checklist of an open ChecklistPage or ChecklistWizardPage through its view
        /// model; on any other page it stays null and nothing happens. An invalid clock shows an
        /// alert and pops to the root of the navigation stack. A checklist past its due time
        /// against network time only gets an alert, and the expiry test is skipped when NetworkTime
        /// is null.
        /// </summary>
        async void CheckForExpiredChecklist()
        {
            var now = Resolve<ITimeService>()?.NetworkTime;

            Checklist checklist = null;
            if (CurrentPage != null && CurrentPage is ChecklistPage)
            {
                var checklistViewModel = (CurrentPage as ChecklistPage)?.BindingContext as ChecklistViewModel;
                checklist = checklistViewModel?.Checklist;
            }

            // Both page tests are separate ifs, but a page has only one type, so at most one of
            // them assigns checklist.
            if (CurrentPage != null && CurrentPage is ChecklistWizardPage)
            {
                var checklistWizardViewModel = (CurrentPage as ChecklistWizardPage)?.BindingContext as ChecklistWizardViewModel;
                checklist = checklistWizardViewModel?.Checklist;
            }

            var systemTime = Services.ServiceLocator.Current.Resolve<ISystemTimeService>();

            // If the user is working with a checklist AND their system clock has become invalid, send them back to the selection screen, and alert them
            if (checklist != null && !systemTime.IsSystemTimeValid)
            {
                Logger.Warn(
                    "[App] System clock is not valid - return user to checklist selection page.");
                await CurrentPage.DisplayAlert(
                    AppResources.NotAvailable,
                    AppResources.ClockInvalidChecklistAlert,
                    AppResources.OkButtonLabel);
                await CurrentPage.Navigation.PopToRootAsync();
            }
            // End Clock Check

            if (checklist != null && now.HasValue && checklist.IsPast(now.Value))
            {
                Logger.Warn(
                    $"[App] Current checklist ({checklist.Name}) expired at {checklist.DueDate} - returning user to checklist selection page.");
                await CurrentPage.DisplayAlert(
                    AppResources.IntervalAlertTitle,
                    string.Format(AppResources.ChecklistExpiredFormat, checklist.DueDate),
                    AppResources.OkButtonLabel);
            }
        }

        /// <summary>
        /// Acts only on the timed log start and task entry pages, and only when the clock is
        /// invalid. Timed logs get no due-time test here.
        /// </summary>
        async void CheckForExpiredTimedLog()
        {
            var systemTime = Services.ServiceLocator.Current.Resolve<ISystemTimeService>();

            // If the user is working with a timed log AND their system clock has become invalid, send them back to the selection screen, and alert them
            if (CurrentPage != null)
            {
                if (CurrentPage is TimedLogStartPage || CurrentPage is TimedLogTaskEntryPage)
                {
                    if (!systemTime.IsSystemTimeValid)
                    {
                        Logger.Warn(
                            "System clock is not valid - return user to timed log selection page.");
                        await CurrentPage.DisplayAlert(
                            AppResources.NotAvailable,
                            AppResources.ClockInvalidTimedLogAlert,
                            AppResources.OkButtonLabel);
                        await CurrentPage.Navigation.PopToRootAsync();
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when the API is reachable and the checklist service reports that
        /// definitions need updating. An unreachable API or any caught exception gives false, so
        /// callers see the same result for a failure as for no changes.
        /// </summary>
        public async Task<bool> PollListChanges()
        {
            bool checklistUpdatesNeeded = false;
            IChecklistService checklistService = Resolve<IChecklistService>();

            try
            {
                var apiReachable = await Services.ServiceLocator.Current?.Resolve<IDeviceInfoService>()?.IsApiReachable();
                if (apiReachable)
                {
                    checklistUpdatesNeeded = await checklistService?.IsChecklistDefinitionUpdateNeeded();
                }
                else
                {
                    Logger.Info($"API not reachable! Skipping update for now...");
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"ListChange Polling failure: ");
            }

            return checklistUpdatesNeeded;
        }

        /// <summary>
        /// Runs only on iOS. It polls for definition changes and, when there are changes and no
        /// sync is running, runs SyncCommand of the current selection view model. vm is taken from
        /// the current page; if that page is not the checklist selection page, vm is null and
        /// nothing syncs. Exceptions, such as from a null CurrentPage, are caught and logged.
        /// </summary>
        async void ListChanges()
        {
            try
            {
                if (Device.RuntimePlatform == "iOS")
                {
                    var vm = CurrentPage.BindingContext as ChecklistSelectionViewModel;

                    bool listChanged = await PollListChanges();
                    if ((!((App)App.Current).IsSyncing) && listChanged)
                    {
                        Logger.Info($"[App] Data Sync is needed - List Changes found!");
                        // Task.Run moves the sync command off the UI thread; true is passed to its
                        // ExecuteAsync.
                        await Task.Run(async () => { await vm?.SyncCommand?.ExecuteAsync(true);});
                    }
                    else
                    {
                        Logger.Info($"[App] No list changes found on API call");
                    }
                }
                else
                {
                    Logger.Info($"[App] Not an iOS device, skipping secondary list checksum...");
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"[App] Issue encountered while ListChanges(): {ex}");
            }
        }

        //It is important that this maintain localized flags to prevent nested events
        //If it isn't already being performed.
        bool isRefreshingChecklists = false;
        /// <summary>
        /// On non-iOS devices it returns before touching the flag. The flag is set and cleared
        /// around a synchronous Refresh call, so it blocks re-entry only while that call is still
        /// on the stack, for example from a nested event raised inside it.
        /// </summary>
        void RefreshChecklists()
        {
            if (CurrentPage != null && CurrentPage is ChecklistSelectionPage && !isRefreshingChecklists)
            {
                //Skip if the device is not iOS
                if (Device.RuntimePlatform != "iOS")
                {
                    Logger.Info($"[App] Not an iOS device, skipping refresh on app-level");
                    return;
                }

                isRefreshingChecklists = true;
                var vm = (CurrentPage as ChecklistSelectionPage)?.BindingContext as ChecklistSelectionViewModel;
                vm?.Refresh();

                //No race condition as it was already doing the same thing before
                isRefreshingChecklists = false;
            }
            else
            {
                Logger.Info($"[App] Checklists already refreshing...");
            }
        }

        public bool IsChecklistSelectionPage()
        {
            if (CurrentPage != null && CurrentPage is ChecklistSelectionPage)
            {
                return true;
            }
            return false;
        }

        bool isRefreshingAssessments = false;
        /// <summary>
        /// Unlike RefreshChecklists, this runs on every platform whenever the assessment selection
        /// page is showing.
        /// </summary>
        void RefreshAssessments()
        {
            //Assessments follow the same rule and will be fetched at the same time
            if (CurrentPage != null && CurrentPage is AssessmentSelectionPage && !isRefreshingAssessments)
            {
                isRefreshingAssessments = true;
                var vm = (CurrentPage as AssessmentSelectionPage)?.BindingContext as AssessmentSelectionViewModel;
                vm?.Refresh();
                isRefreshingAssessments = false;
            }
        }

        void RefreshChecklistProbes()
        {
            if (CurrentPage != null && CurrentPage is ChecklistPage)
            {
                var vm = (CurrentPage as ChecklistPage)?.BindingContext as ChecklistViewModel;
                // Asks for a probe refresh only when the checklist needs a probe and none has been
                // selected yet.
                if (vm.IsProbeRequired && vm.SelectedProbe == null)
                {
                    vm?.RefreshProbes(null);
                }
            }
        }

        /// <summary>
        /// Starts an existence check without awaiting it. The continuation only logs a warning when
        /// the ApiData folder is missing; it creates nothing.
        /// </summary>
        void CheckForApiDataFolder()
        {
            var fileSystemService = Services.ServiceLocator.Current.Resolve<IFileSystemService>();

            fileSystemService.FolderExists("ApiData").ContinueWith(x =>
            {
                if (x.IsCompleted && !x.Result)
                {
                    Logger.Warn("API data cache folder ('ApiData') is missing.");
                }
            });
        }

        #endregion

        #region Tasks

        /// <summary>
        /// Starts Bluetooth and resolves services on the calling thread, then runs the seven
        /// startup steps in order on a pool thread. Each step goes through PerformStartupTask, so
        /// an exception is logged and the next step still runs. For example, a failure in Creating
        /// checklists logs "Error while Creating checklists - …" and scheduling continues.
        /// </summary>
        public virtual Task Start()
        {
            bluetoothService = Resolve<IBluetoothService>();

            if (bluetoothService != null)
            {
                bluetoothService.Start();
            }

            // These names are both the log labels and, by index, the identity of each step below.
            // Reordering the array changes which label each step logs.
            var tasks = new[]
            {
                "Migrating Local Data Store",
                "Setting Locale",
                "Canceling notifications",
                "Creating checklists",
                "Scheduling notifications",
                "Scheduling daily sync",
                "Setting up push notifications"
            };

            Logger.Info("Initializing application...");
            var success = true;

            ResolveServices();
 
            return Task.Run(async () =>
            {
                //Single instance tasks
                PerformStartupTask(tasks[0], () =>
                {
                    // .Result blocks the pool thread until the migration check ends, so every
                    // later step waits for it. When an upgrade was performed, MainPage is replaced
                    // with the migration page on the UI thread.
                    var results = migrationService.CheckForDataMigrationAsync().Result;

                    if (results.UgradePerformed)
                    {
                        Device.BeginInvokeOnMainThread(() => MainPage = new LegacyDatabaseMigrationPage(results));
                    }
                });

                PerformStartupTask(tasks[1], () =>
                {
                    InitLocale();
                });

                var maintenanceService = Resolve<IMaintenanceService>();

                PerformStartupTask(tasks[2], () =>
                {
                    maintenanceService?.CancelNotifications();
                });

                PerformStartupTask(tasks[3], () =>
                {
                    checklistService.CreateChecklists();
                });

                PerformStartupTask(tasks[4], () =>
                {
                    // The step only posts this work to the UI thread. PerformStartupTask therefore
                    // logs "Finished Scheduling notifications" before the scheduling runs, and an
                    // exception inside it is not caught there. The inner RunOnMainThread runs
                    // inline once it is on the UI thread, and refreshes the selection page if that
                    // page is the Detail.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        maintenanceService?.ScheduleNotifications();
                        // Scheduling notifications may take time, so we'll update the UI here
                        ChecklistSelectionPage currentPage = null;
                        RunOnMainThread(() =>
                        {
                            currentPage = (Current.MainPage as MainPage)?.Detail as ChecklistSelectionPage;
                            currentPage?.Refresh();
                        });
                    });
                });

                PerformStartupTask(tasks[5], () =>
                {
                    maintenanceService?.ScheduleSync();
                });

                PerformStartupTask(tasks[6], () =>
                {
                    // Subscribes the account and device topics. The shared alerts, system and
                    // messaging topics belong to SetupPushNotifications.
                    SetupOrganizationLevelPushNotifications();
                });
            });
        }

        #endregion

        #region Push Notifications
        //Can only be called once
        private void SetupOrganizationLevelPushNotifications()
        {
            
            // Subscribes to the system topic. Then, for a stored account name and for the device
            // id, it unsubscribes and resubscribes the bare name with the registration service,
            // and swaps the observer on "/topics/<name>". The old observer is unregistered first,
            // so repeated calls, such as from DispatchAuthenticationChanged, do not stack
            // handlers. Example: the account name store1 subscribes "store1" and observes
            // "/topics/store1".
            Logger.Info("Setting up organization specific notifications.... ");
            ResolveServices();

            pnRegistration?.SubscribeToTopic("system");

            //Get Tablet Name
            string accountName = settings.GetString("AccountName", string.Empty);
            // The device's UniqueDeviceId serves as a per-device topic; an empty id skips that
            // subscription.
            string tblt = deviceInfoService.UniqueDeviceId;

            if (notification != null && pnRegistration != null)
            {
                //Subscribe to Custom Organizational PN - if account is empty - do not subscribe to organization. Not connected to any organization
                //This is really just for internal testing, as an organization will have their own topic/channel to subscribe to.
                if (!string.IsNullOrEmpty(accountName))
                {
                    string accountOrgPnName = $"/topics/{accountName}";
                    Logger.Info($"Registering for topic: {accountOrgPnName}");

                    pnRegistration?.UnsubscribeToTopic(accountName);
                    pnRegistration?.SubscribeToTopic(accountName);

                    _alertOrganizationObserver?.Unregister(notification);
                    _alertOrganizationObserver = new NotificationObserver(accountOrgPnName);
                    _alertOrganizationObserver.Register(notification);
                    _alertOrganizationObserver.OnMessageReceived += App_OnAlertOrganizationMessageReceived;
                }

                if (!string.IsNullOrEmpty(tblt))
                {
                    var tabletPnName = $"/topics/{tblt}";
                    Logger.Info($"Registering for topic: {tabletPnName}");

                    pnRegistration?.UnsubscribeToTopic(tblt);
                    pnRegistration?.SubscribeToTopic(tblt);

                    _alertTabletObserver?.Unregister(notification);
                    _alertTabletObserver = new NotificationObserver(tabletPnName);
                    _alertTabletObserver.Register(notification);
                    _alertTabletObserver.OnMessageReceived += App_OnAlertTabletMessageReceived;
                }
            }
        }

        //Can only be called once
        private void SetupPushNotifications()
        {
            // Subscribes to the alerts and system topics and attaches observers for alerts, system
            // and messaging messages. Then it either starts the background registration job, or
            // uploads the existing notification token.
            Logger.Info("Setting up system level notifications.... ");
            ResolveServices();

            var dataService = Resolve<IApiDataService>();
            
            var token = settings.NotificationToken;

            pnRegistration?.SubscribeToTopic("alerts");
            pnRegistration?.SubscribeToTopic("system");

            if (notification != null && pnRegistration != null)
            {
                string pn_alert = $"/topics/alerts";
                Logger.Info($"Registering for topic: {pn_alert}");

                _alertObserver = new NotificationObserver(pn_alert);
                _alertObserver.Register(notification);
                _alertObserver.OnMessageReceived += App_OnAlertMessageReceived;

                string pn_system = $"/topics/system";
                Logger.Info($"Registering for topic: {pn_system}");

                _systemObserver = new NotificationObserver(pn_system);
                _systemObserver.Register(notification);
                _systemObserver.OnMessageReceived += App_OnSystemMessageReceived;

                string pn_messaging = $"/topics/messaging";
                Logger.Info($"Registering for topic: {pn_messaging}");

                _systemObserver = new NotificationObserver(pn_messaging);
                _systemObserver.Register(notification);
                _systemObserver.OnMessageReceived += App_OnMessagingReceived;
            }

            // Start a job to register for push notifications in the background...
            if (string.IsNullOrEmpty(token))
            {
                backgroundService?.StartFCMRegistrationJob(60);
            }
            else
            {
                Logger.Info("Not starting the FCM Registration Job. Notification Token is not null.");
                dataService?.UploadNotificationToken();
            }
        }

        #region Notification Event Handlers

        /// <summary>
        /// The shared handler for every alert topic and for messaging posts classed as alerts. It
        /// ignores a null message, re-resolves the notification service and hands the message to
        /// ScheduleSensorAlert. Failures in scheduling are logged, not rethrown.
        /// </summary>
        void SetupSensorAlertFromAlert(Message message)
        {
            if (message == null)
                return;

            notification = Resolve<INotificationService>();

            Logger.Info($"App.xaml.cs.... Alert! title: {message.Title}, message: {message.Body}");

            try
            {
                notification?.ScheduleSensorAlert(message);
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }
        }

        void App_OnAlertOrganizationMessageReceived(Message message)
        {
            SetupSensorAlertFromAlert(message);
        }

        void App_OnAlertTabletMessageReceived(Message message)
        {
            SetupSensorAlertFromAlert(message);
        }

        /// <summary>
        /// Handles the alert <see cref="Message"/>s being published.
        /// </summary>
        /// <param name="message">Message.</param>
        void App_OnAlertMessageReceived(Message message)
        {
            SetupSensorAlertFromAlert(message);
        }

        /// <summary>
        /// Drops messages without a title. A title containing "Sensor Alert", or a category
        /// containing "alert", goes down the sensor alert path. Both tests are case-sensitive, so a
        /// category of "Alert" does not match. Everything else goes to the messaging service, and
        /// an UnauthorizedAccessException from it signs the app out.
        /// </summary>
        async void App_OnMessagingReceived(Message message)
        {
            if (message?.Title == null)
                return;

            ResolveServices();
            string category = string.Empty;
            // TryGetValue sets category to null when the key is missing, which is why the test
            // below checks for null.
            message.Data.TryGetValue("category", out category);

            if (message.Title.Contains("Sensor Alert") || (category != null && category.Contains("alert")))
            {
                Logger.Warn("Sensor Alert Found! Re-routing to Alert Scheduler...");
                SetupSensorAlertFromAlert(message);
                return;
            }

            pushNotificationService = Resolve<IPushNotificationMessagingService>();
            try
            {
                pushNotificationService.ProcessIncommingMessage(message);
            }
            catch (System.UnauthorizedAccessException unauthEx)
            {
                (Application.Current as App).DispatchAuthenticationChanged(false, false);
            }
        }

        /// <summary>
        /// Handles the system <see cref="Message"/>s being published.
        /// </summary>
        /// <param name="message">Message.</param>
        void App_OnSystemMessageReceived(Message message)
        {
            if (message == null)
                return;

            var settings = Services.ServiceLocator.Current.Settings;
            string inviteCode = null;
            string accountName = null;
            string authToken = null;
            string refreshToken = null;
            bool updateCredentials = false;

            // && short-circuits, so AccountName is read only when InviteCode exists. A message
            // that carries only tokens therefore builds TokenRefreshData with a null AccountName.
            var foundInviteCodeAndAccount = message.Data.TryGetValue("InviteCode", out inviteCode) && message.Data.TryGetValue("AccountName", out accountName);
            var foundTokenAndaccount = message.Data.TryGetValue("AuthToken", out authToken) && message.Data.TryGetValue("RefreshToken", out refreshToken);

            
            if (foundInviteCodeAndAccount)
            {
                Logger.Info("Enabling credential update for Account:" + accountName);
                settings.PerformCredentialSwapAction = true;
                settings.CredentialSwapInviteCode = inviteCode;
                settings.CredentialSwapAccount = accountName;

                updateCredentials = true;
            }
            if (foundTokenAndaccount)
            {
                Logger.Info("Enabling token reset.");
                settings.PerformCredentialTokenRefreshAction = true;
                settings.CredentialTokenRefresh = new TokenRefreshData() { AuthToken = authToken, RefreshToken = refreshToken, AccountName = accountName };

                updateCredentials = true;
            }

            if (updateCredentials)
            {
                //Inform App to perform a migration or token refresh accordingly. Respect all of the above information, and also note that this
                //On is subtly different than the above, as this essentially tells the app to Run Credential logic
                ((App)Application.Current)?.RequestAuthenticationMigrationOrRefresh();
            } else
            {
                // Reached when neither pair was complete. The log shows only whether an invite
                // code was present, never its value.
                Logger.Error("Unable to set credential update value with a null invite code or account. InviteCode: " + (inviteCode == null ? "null" : "present") + ", Account:" + accountName);
            }
            
            
        }

        #endregion

        /// <summary>
        /// Performs repeatable status on a running task
        /// </summary>
        /// <param name="taskName"></param>
        /// <param name="task"></param>
        void PerformStartupTask(string taskName, Action task)
        {
            // Wraps one startup step in start and finish log lines and logs only the message of
            // any exception it catches. Work that the step posts to another thread finishes
            // outside this try.
            try
            {
                Logger.Info($"{taskName}");
                task();
                Logger.Info($"Finished {taskName}");
            }
            catch (Exception e)
            {
                Logger.Error($"Error while {taskName} - {e.Message}");
            }
        }

        /// <summary>
        /// Cancelling first keeps notifications scheduled under the old time zone from staying
        /// alongside the newly scheduled ones.
        /// </summary>
        void App_OnTimeZoneChanged()
        {
            Logger.Info("Time zone changed - rescheduling all notifications...");

            var maintenanceService = Resolve<IMaintenanceService>();

            //Receives that device timezone changed: cancels all notifications and re-schedules
            if (maintenanceService != null)
            {
                maintenanceService.CancelNotifications();
                maintenanceService.ScheduleNotifications();
            }
        }

        /// <summary>
        /// On reconnect it always restarts the time service. Then, unless a checklist page is open,
        /// it starts a background full sync when the last one is more than an hour old. Example: a
        /// LastFullSync 90 minutes ago gives 1.5 hours, above 1, so FullSync runs; 40 minutes gives
        /// about 0.67, and nothing more happens.
        /// </summary>
        void ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            if (e.IsConnected)
            {
                Logger.Info("Connectivity restored.");
                //Start sync and update connectivity...even if .Start() was called on OnAppearing of ChecklistSelectionPage, when a checklist was selected and the sync was the
                //active page never started, so if connectivity was restored on checklist screen time would never load its value.
                Services.ServiceLocator.Current.Resolve<ITimeService>()?.Start();

                if (CurrentPage is ChecklistWizardPage || CurrentPage is ChecklistPage)
                {
                    //Do not attempt to perform sync actions if a checklist is open
                    return;
                }

                IBackgroundService backgroundService = Services.ServiceLocator.Current.Resolve<IBackgroundService>();
                ISettingsService settings = Services.ServiceLocator.Current.Settings;
                if ((TimeHelper.Now - settings.LastFullSync).TotalHours > 1)
                {
                    Logger.Info("Full sync has not run in over 1 hour - running full sync (in background).");
                    backgroundService.FullSync();
                }
            }
            else
            {
                Logger.Info("Connectivity lost.");
            }
        }

        #endregion

        #region Events
        //Any injector can subscribe to these events to receive notification of app-level state changes
        static object _requestLock = new object();

        public event AuthenticationChanged OnAuthenticationChanged;
        /// <summary>
        /// Listeners hear the change first. Only a sign-in with a changed user or account then
        /// re-subscribes organization topics, so the account and device observers follow the newly
        /// stored account name.
        /// </summary>
        public void DispatchAuthenticationChanged(bool authenticated, bool userOrAccountChanged)
        {
            OnAuthenticationChanged?.Invoke(authenticated, userOrAccountChanged);
            if (authenticated && userOrAccountChanged)
            {
                SetupOrganizationLevelPushNotifications();
            }
        }

        public event TokenRefresh OnTokenRefresh;
        public void DispatchTokenRefresh() => OnTokenRefresh?.Invoke();

        public event SynchronizationStarted OnSynchronizationStarted;
        /// <summary>
        /// IsSyncing is set before the event goes to the UI thread, so it already reads true before
        /// listeners run. DispatchSynchronizationCompleted clears it in the same order.
        /// </summary>
        public void DispatchSynchronizationStarted(object sender = null)
        {
            IsSyncing = true;
            RunOnMainThread(() => OnSynchronizationStarted?.Invoke(sender));
        }

        #region  check state property 

        /// <summary>
        /// Changed only by the two sync dispatch methods. ListChanges reads it so it does not start
        /// a second sync, and the sign-out handler reads it to close an open sync.
        /// </summary>
        public bool IsSyncing { get;  private set; }

        /// <summary>
        /// Set once in the constructor from the launch ids.
        /// </summary>
        public bool ShouldSyncOnStart { get; private set; }

        #endregion

        public event SynchronizationCompleted OnSynchronizationCompleted;
        public void DispatchSynchronizationCompleted()
        {
            IsSyncing = false;
            RunOnMainThread(() => OnSynchronizationCompleted?.Invoke());
        }

        //This is subscribed to on child pages to determine if we need to refresh data.
        public event PageSelectionChanged OnPageSelectionChanged;
        /// <summary>
        /// A Checklist selection only records SelectedPage, without raising OnPageSelectionChanged;
        /// RequestOpenChecklist, which calls this, raises OnChecklistOpenRequest itself. Every
        /// other page updates SelectedPage and notifies subscribers.
        /// </summary>
        public void PageSelectionChanged(PageType page)
        {
            if (page == PageType.Checklist)
            {
                Logger.Info($"Page viewed: {page}, Non-invocation");
                SelectedPage = page;
                return;
            }

            Logger.Info($"Page viewed: {page}");
            SelectedPage = page;

            OnPageSelectionChanged?.Invoke(page);
            Logger.Info($"OnPageSelectionChanged Post {page}");
        }

        /// <summary>
        /// Stays null unless the parameterized constructor recorded the UI thread's managed id;
        /// RunOnMainThread compares against it.
        /// </summary>
        public static int? MainThreadIdentifier { get; private set; } = default(int?);

        // Subscribe to this in the ChecklistSelectionPage to switch to the Checklist tab and refresh the list (DOES NOT LOAD A CHECKLIST)
        public event ChecklistOpenRequested OnChecklistOpenRequest;
        /// <summary>
        /// On iOS the id is first saved as DelayedChecklistId, which OnResume reads. The static
        /// lock makes checking the in-progress flag and raising the events a single step for
        /// concurrent callers in this process. When the flag is set, the request is dropped, not
        /// queued.
        /// </summary>
        public void RequestOpenChecklist(int checklistId, bool refresh = true)
        {
            Logger.Info($"App.RequestOpenChecklist({checklistId}, refresh: {refresh})");

            ISettingsService settings = Services.ServiceLocator.Current.Resolve<ISettingsService>();
            if (Device.RuntimePlatform == "iOS")
            {
                settings.AddOrUpdate("DelayedChecklistId", checklistId, 0);
            }

            lock (_requestLock)
            {
                var listRequestInActive = !settings.GetBool("ChecklsitOpenRequestInProgress", false);
                if (listRequestInActive)
                {
                    //Only invoke event if a checklist is not already being loaded
                    PageSelectionChanged(PageType.Checklist);
                    OnChecklistOpenRequest?.Invoke(checklistId, refresh);
                } else
                {
                    Logger.Info("List request in progress, skipping event...");
                }
            }
        }

        public event TimedLogOpenRequested OnTimedLogOpenRequested;
        public void RequestOpenTimedLog(int timedLogId, bool refresh = true)
        {
            // Raises only the event. Unlike the message and alert requests it does not call
            // PageSelectionChanged, so menu selection is left to NavigateToAction.
            OnTimedLogOpenRequested?.Invoke(timedLogId, refresh);
        }

        public event MessageOpenRequested OnMessageOpenRequested;

        public void RequestOpenMessage(int messageId, bool refresh = true)
        {
            // Page selection is raised before the open request, so subscribers switch to the
            // messages view before they receive the id.
            PageSelectionChanged(PageType.Messages);
            OnMessageOpenRequested?.Invoke(messageId, refresh);
        }

        public event AlertOpenRequested OnAlertOpenRequested;
        public void RequestOpenAlert(int alertId, bool refresh = true)
        {
            PageSelectionChanged(PageType.Alerts);
            OnAlertOpenRequested?.Invoke(alertId, refresh);
        }

        public event AlertStringOpenRequested OnAlertStringOpenRequested;
        public void RequestOpenAlert(string title, string body, bool refresh = true)
        {
            // Same order as the id overload: select Alerts first, then hand the title and body to
            // OnAlertStringOpenRequested subscribers.
            PageSelectionChanged(PageType.Alerts);
            OnAlertStringOpenRequested?.Invoke(title, body, refresh);
        }

        /// <summary>
        /// Static events shared by every App instance; a subscriber stays attached until it
        /// unsubscribes.
        /// </summary>
        public static event ChecklistUpdated OnChecklistUpdated;

        public static void DispatchChecklistUpdated(int checklistId) => OnChecklistUpdated?.Invoke(checklistId);

        public static event ChecklistItemUpdated OnChecklistItemUpdated;

        public static void DispatchChecklistItemUpdated(int checklistItemId) => OnChecklistItemUpdated?.Invoke(checklistItemId);

        public event TimeZoneChanged OnTimeZoneChanged;
        /// <summary>
        /// The constructor subscribes App_OnTimeZoneChanged, so every dispatch cancels and
        /// reschedules notifications.
        /// </summary>
        public void DispatchTimeZoneChanged() => OnTimeZoneChanged?.Invoke();

        public event AuthenticationMigrationOrRefreshRequested OnAuthenticationMigrationOrRefreshRequest;

        /// <summary>
        /// Raised by App_OnSystemMessageReceived after it has stored the swap or refresh values in
        /// settings.
        /// </summary>
        public void RequestAuthenticationMigrationOrRefresh() => OnAuthenticationMigrationOrRefreshRequest?.Invoke();

        #endregion
    }
}
