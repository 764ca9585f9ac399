/*
 * Hosts the app's side menu and its detail area, and swaps the detail to the page chosen either
 * from the menu or through SelectItem. CreatePage wraps each screen in a NavigationPage, and
 * _pages caches those wrappers by PageType so that returning to a screen reuses the same instance.
 * Checklist is the exception: it is never cached and is rebuilt on every visit. After a switch the
 * menu is closed, and the App is told of the new selection. When a page is popped from one of
 * these navigation stacks, it is disposed if it implements IDisposable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using AlnoVio.Core.Services;
using AlnoVio.Cross.Services;
using AlnoVio.Cross.ViewModels;
using AlnoVio.Logging;

using MenuItem = AlnoVio.Cross.ViewModels.MenuItem;

namespace AlnoVio.Cross.Views {
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class MainPage : MasterDetailPage {

    /// <summary>
    /// Holds one navigation wrapper per page type for the lifetime of this page. Checklist is never
    /// added, so the ContainsKey checks below skip it and keep the fresh page that was just
    /// assigned.
    /// </summary>
    private IDictionary<PageType, NavigationPage> _pages;

    private bool _useV3 { get { return true; } }

    public MainPage() {
      this.InitializeComponent();

      // The cache must exist before either menu handler or SelectItem can run.
      _pages = new Dictionary<PageType, NavigationPage>();

      //Setup Master/Detail pages
      this.BindingContext = new MainPageViewModel(App.Resolve<ISettingsService>());

      // ItemSelected handles a change of selection, and ItemTapped handles the Dashboard case.
      menu.ListView.ItemSelected += Menu_ItemSelected;
      menu.ListView.ItemTapped += Menu_ItemTapped;
    }

    protected override void OnAppearing() {
      base.OnAppearing();
    }

    /// <summary>
    /// Event handler that invoked when page is popped up from stack.
    /// </summary>
    /// <param name="sender">Object.</param>
    /// <param name="e">EventArgs.</param>
    private void OnPagePopped(object sender, NavigationEventArgs e) {
      // The popped page is matched against IDisposable and disposed; pages that do not implement
      // it are left alone.
      if (e?.Page is IDisposable dis) dis?.Dispose();
    }

    /// <summary>
    /// Selects a page from code. Calling it twice with Tasks creates and caches the wrapper on the
    /// first call, and on the second call shows that same instance again, with its navigation stack
    /// intact.
    /// </summary>
    public void SelectItem(PageType page) {
      if (page == PageType.Checklist) {
        this.Detail = CreatePage(page, true) as Page;
      }
      else if (!_pages.ContainsKey(page)) {
        var newPage = CreatePage(page, true);
        if (newPage != null) _pages.Add(page, newPage);
      }

      if (_pages.ContainsKey(page)) this.Detail = _pages[page] as Page;
      // Keeps the menu's highlighted row in line with the page shown in the detail area.
      menu.ListView.SelectedItem = menu.GetMenuItem(page);
      this.IsPresented = false;
      //
      (App.Current as App).PageSelectionChanged(page);
    }

    private async void Menu_ItemSelected(object sender, SelectedItemChangedEventArgs e) {
      // SelectedItem is null when the list is cleared or deselected, so there is nothing to show.
      if (!(e.SelectedItem is MenuItem item)) return;

      //Checklist is not cashed for always replace with new one
      if (item.PageType == PageType.Checklist) {
        this.Detail = CreatePage(item.PageType, true) as Page;
      }
      else if (!_pages.ContainsKey(item.PageType)) {
        var newPage = CreatePage(item.PageType, true);
        if (newPage != null) _pages.Add(item.PageType, newPage);
      }
      if (_pages.ContainsKey(item.PageType)) this.Detail = _pages[item.PageType] as Page;
      // The menu closes 125 ms after the detail page is switched.
      await Task.Delay(TimeSpan.FromMilliseconds(125));
      this.IsPresented = false;
    }


    // This handles clicks on Dashboard since that option ignores clicking (above)
    // Selected item is also null (above) when DashBoard is pressed first.
    private async void Menu_ItemTapped(object sender, ItemTappedEventArgs e) {
      if (e.Item is MenuItem item) {
        if (item.PageType == PageType.Dashboard) {
          // The main page is reached through the Application rather than through this instance,
          // and it is only closed if it really is a MainPage.
          var mainPage = Xamarin.Forms.Application.Current.MainPage;
          if (mainPage is MainPage mdp) {
            await Task.Delay(TimeSpan.FromMilliseconds(125));
            mdp.IsPresented = false;
          }
          (App.Current as App).PageSelectionChanged(PageType.Dashboard);
        }
      }
    }

    /// <summary>
    /// Creates page and navigate.
    /// </summary>
    /// <returns>NavigationPage instance.</returns>
    public NavigationPage CreatePage(PageType type, bool navigation) {
      // The switch maps each PageType to a new screen. Types not listed in it fall back to a new
      // DashboardPage, which is then cached under the requested key.
      NavigationPage navigationPage = null;
      switch (type) {
        case PageType.Account:
          Logger.Info("Cache - Creating Account Page");
          navigationPage = new NavigationPage(new AccountSettingsPage());
          break;
        case PageType.Dashboard:
          Logger.Info("Cache - Creating Dashboard Page");
          navigationPage = new NavigationPage(new DashboardPage());
          break;
        case PageType.Assessment:
          navigationPage = new NavigationPage(new AssessmentSelectionPage());
          break;
        case PageType.Checklist:
          Logger.Info("Cache - Creating Checklist Page");
          navigationPage = new NavigationPage(new ChecklistSelectionPage());
          break;
        case PageType.TimedLogs:
          Logger.Info("Cache - Creating TimedLog Page");
          navigationPage = new NavigationPage(new TimedLogSelectionPage());
          break;
        case PageType.Tasks:
          Logger.Info("Cache - Creating Tasks Page");
          navigationPage = new NavigationPage(new TaskSelectionPage());
          break;
        case PageType.Messages:
          Logger.Info("Cache - Creating Messages Page");
          navigationPage = new NavigationPage(new MessageSelectionPage());
          break;
        case PageType.Utility:
          Logger.Info("Cache - Creating Utility Page");
          navigationPage = new NavigationPage(new UtilityPage());
          break;
        case PageType.Probes:
          Logger.Info("Cache - Creating Probes Page");
          navigationPage = new NavigationPage(new ProbeSettingsPage());
          break;
        case PageType.Settings:
          Logger.Info("Cache - Creating Settings Page");
          navigationPage = new NavigationPage(new SettingsPage());
          break;
        case PageType.Help:
          Logger.Info("Cache - Creating Help Page");
          navigationPage = new NavigationPage(new HelpPage());
          break;
        case PageType.Alerts:
          Logger.Info("Cache - Creating Help Page");
          navigationPage = new NavigationPage(new AlertPage());
          break;
        case PageType.DebugMode:
          Logger.Info("Cache - creating DebugMode Page");
          navigationPage = new NavigationPage(new DebugModePage());
          break;
        default:
          navigationPage = new NavigationPage(new DashboardPage());
          break;
      }

      if (navigationPage == null) return null;

      // Every wrapper shows a navigation bar with a back button whose title is an empty string.
      NavigationPage.SetHasNavigationBar(navigationPage, true);
      NavigationPage.SetHasBackButton(navigationPage, true);
      NavigationPage.SetBackButtonTitle(navigationPage, string.Empty);

      // Only wrappers created with navigation set to true get the Popped handler, so only their
      // popped pages are disposed; every caller shown passes true.
      if (navigation) {
        navigationPage.IsVisible = true;
        navigationPage.Popped += OnPagePopped;
      }

      return navigationPage;
    }
  }
}
