/*
 * Builds the navigation menu as two collections. The private list is for signed-in use; the public
 * list holds only the Account and Help entries, and both lists reuse those two instances.
 * RefreshMenuItems rebuilds both lists from settings flags. It runs in the constructor and again
 * whenever the App raises OnSynchronizationCompleted, so flags changed by a sync also change the
 * menu. GetMenuItem and Select look up entries by PageType in the private list and store the match
 * in SelectedItem.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Autofac;
using AlnoVio.Cross.Services;
using AlnoVio.Core;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Resources;
using AlnoVio.Core.Services;
using Xamarin.Forms;
using AppResources = AlnoVio.Core.Resources.AppResources;
using static System.String;

namespace AlnoVio.Cross.ViewModels
{
    public class NavMenuViewModel : BaseViewModel,  INotifyPropertyChanged
    {
        private readonly IApp _app;

        /// <summary>
        /// Has no notification of its own. Select raises it explicitly; GetMenuItem does not.
        /// </summary>
        public MenuItem SelectedItem { get; set; }

        private MenuItem AccountItem;
        private MenuItem HelpItem;

        private readonly IDeviceInfoService _deviceInfoService;
        private readonly ISettingsService _settingsService;

        private ObservableCollection<MenuItem> _privateMenuItems;
        public ObservableCollection<MenuItem> PrivateMenuItems
        {
            get { return _privateMenuItems; }
            set
            {
                _privateMenuItems = value;
                OnPropertyChanged("PrivateMenuItems");
            }
        }

        private ObservableCollection<MenuItem> _publicMenuItems;
        public ObservableCollection<MenuItem> PublicMenuItems
        {
            get { return _publicMenuItems; }
            set
            {
                _publicMenuItems = value;
                OnPropertyChanged("PublicMenuItems");
            }
        }

        public NavMenuViewModel(ISettingsService settingsService, IApp app, IDeviceInfoService deviceInfoService) : base(settingsService)
        {
            _app = app;
            _deviceInfoService = deviceInfoService;

            _settingsService = settingsService;

            // Created once, so both lists hold these same two objects. The other entries are new
            // objects on every refresh.
            AccountItem = new MenuItem(PageType.Account, AppResources.NavRegisterTablet, "person");
            HelpItem = new MenuItem(PageType.Help, AppResources.NavHelp, "help");

            RefreshMenuItems();
            PublicMenuItems = new ObservableCollection<MenuItem>
            {
                AccountItem,
                HelpItem
            };

            RefreshMenuItems();

            ((App)Xamarin.Forms.Application.Current).OnSynchronizationCompleted += App_OnSynchronizationCompleted;
        }

        public MenuItem GetMenuItem(PageType page)
        {
            // Returns null when the page is not in the private list, for example TimedLogs when
            // that flag is off.
            var item = PrivateMenuItems.Where(i => i.PageType == page).FirstOrDefault();
            SelectedItem = item;

            return SelectedItem;
        }
        public void Select(PageType? page = null)
        {
            // The user counts as authenticated when an auth token is present or the stored account
            // settings are valid.
            var authToken = Settings.GetString("AuthToken");

            // When the device service is null, a null platform is passed. A missing settings
            // object falls back to a new AccountSettings.
            var accountSettings = Settings.GetAccountSettings(_deviceInfoService?.Platform) ?? new AccountSettings();

            bool isAuthenticated = !IsNullOrWhiteSpace(authToken) || (accountSettings?.IsValid ?? false);

            // With no page given, the default is Dashboard when authenticated and Account
            // otherwise. With no token and invalid settings, this resolves to AccountItem, which
            // also sits in the private list searched below.
            if (page == null)
                page = isAuthenticated ? PageType.Dashboard : PageType.Account;

            var menu = isAuthenticated ? PrivateMenuItems : PublicMenuItems;

            SelectedItem = PrivateMenuItems.Where(i => i.PageType == page)?.FirstOrDefault();
            OnPropertyChanged("SelectedItem");
        }

        /// <summary>
        /// Replaces both collections rather than clearing them. The entry order is fixed: Account,
        /// Dashboard, Checklists, then the optional Timed Logs, Assessments, Tasks and Messages,
        /// then Sync, Probes, Settings and Help. After a refresh, a SelectedItem from the old list
        /// is an object that no longer appears in the new list, unless it is Account or Help.
        /// </summary>
        private void RefreshMenuItems()
        {
            PrivateMenuItems = new ObservableCollection<MenuItem>();
            PrivateMenuItems.Add(AccountItem);
            PrivateMenuItems.Add(new MenuItem(PageType.Dashboard, AppResources.NavDashboard, "insert_chart", true));
            PrivateMenuItems.Add(new MenuItem(PageType.Checklist, AppResources.NavChecklists, "check_circle", true));

            // Timed logs default to shown when the flag is unset. The three flags below default to
            // hidden.
            if (Settings.GetBool("HasTimedLogs", true))
            {
                PrivateMenuItems.Add(new MenuItem(PageType.TimedLogs, AppResources.NavTimedLogs, "hourglass_full", true));
            }

            if (_settingsService.GetBool("IsAssessmentUser", false))
            {
                // The label falls back to "Assessments" when the service resolves to null or
                // returns no alias.
                var assessmentsAlias = ServiceLocator.Current.Resolve<IAssessmentService>()
                                                              ?.GetAlias(AliasKey.Assessment)
                                                              ?? "Assessments";

                PrivateMenuItems.Add(new MenuItem(PageType.Assessment, assessmentsAlias, "check_circle", true));
            }

            if (_settingsService.GetBool("IsTaskUser", false))
            {
                PrivateMenuItems.Add(new MenuItem(PageType.Tasks, AppResources.NavTasks, "task", true));
            }

            if (_settingsService.GetBool("IsMessageUser", false))
            {
                PrivateMenuItems.Add(new MenuItem(PageType.Messages, AppResources.NavMessages, "email", true));
            }

            PrivateMenuItems.Add(new MenuItem(PageType.Utility, AppResources.NavSync, "autorenew", true));
            PrivateMenuItems.Add(new MenuItem(PageType.Probes, AppResources.ProbeSettings_PageTitle, "bluetooth", true));
            PrivateMenuItems.Add(new MenuItem(PageType.Settings, AppResources.Settings, "settings", true));
            PrivateMenuItems.Add(HelpItem);

            PublicMenuItems = new ObservableCollection<MenuItem>
            {
                AccountItem,
                HelpItem
            };

            OnPropertyChanged("PrivateMenuItems");
            OnPropertyChanged("PublicMenuItems");
        }

        /// <summary>
        /// Keeps the menu in step with settings flags written during synchronization.
        /// </summary>
        private void App_OnSynchronizationCompleted()
        {
            RefreshMenuItems();
        }
    }
}
