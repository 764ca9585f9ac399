/*
 * Drives the navigation menu page from the app's authentication-change event, which the
 * constructor subscribes to. On each change it rebinds the menu list to the view model's private
 * or public items. It then routes to one of four places: a probe-migration alert followed by the
 * Probes page, the Dashboard, the legacy-data migration page, or the Account page. A settings flag
 * limits the legacy-credential check to one run.
 */
using System;
using AlnoVio.Cross.ViewModels;
using AlnoVio.Core.Services;
using AlnoVio.Cross.Services;
using AlnoVio.Logging;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlnoVio.Cross.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class NavMenuPage : BasePage<NavMenuViewModel>
	{
	    public ListView ListView;

		public NavMenuPage ()
		{
			InitializeComponent ();

		    IconImageSource = "hamburger.png";

		    ((App)Application.Current).OnAuthenticationChanged += App_OnAuthenticationChanged;

		    // Public handle on the XAML menu list, set after InitializeComponent so that menuList
		    // already exists.
		    ListView = menuList;
		}

	    public ViewModels.MenuItem GetMenuItem(PageType page)
	    {
	        return ViewModel.GetMenuItem(page);
	    }

		void App_OnAuthenticationChanged(bool authenticated, bool userOrAccountChanged)
		{
            var ls = ServiceLocator.Current.Resolve<ILegacyDataService>();
		    var ds = ServiceLocator.Current.Resolve<IDialogService>();

            App.RunOnMainThread(async () =>
		    {
		        if (authenticated)
		        {
		            menuList.SetBinding(ItemsView<Cell>.ItemsSourceProperty, new Binding("PrivateMenuItems"));
		        }
		        else
		        {
		            menuList.SetBinding(ItemsView<Cell>.ItemsSourceProperty, new Binding("PublicMenuItems"));
		        }

		        if (authenticated)
		        {
                    if (ls.HasMigratedUnaddressedActiveProbes)
                    {
                        // The alert is awaited, so Probes is selected only after the user
                        // dismisses it.
                        await ds.DisplayAlertAsync(
                            AlnoVio.Core.Resources.AppResources.ProbesNotMigratedAlert, 
                            null,
                            AlnoVio.Core.Resources.AppResources.OkButtonLabel);
                        ViewModel.Select(PageType.Probes);
                    }
                    else
                    {
                        // Assumes MainPage is a MasterDetailPage whose Detail is a NavigationPage;
                        // otherwise these casts throw.
                        var currentPage = ((NavigationPage)((MasterDetailPage)Application.Current.MainPage).Detail).CurrentPage;
                        // The same user on any page other than account settings keeps the current
                        // page instead of being sent to Dashboard.
                        if (userOrAccountChanged || currentPage is AccountSettingsPage)
                        {
                            ViewModel.Select(PageType.Dashboard);
                        }
                        else
                        {
                            Logger.Info($"OnResume() - Ignoring reroute to Dashboard");
                        }
                    }
		        }
		        else
                {
                    var shouldAsk = false;

                    // The flag is written as soon as it is found unset, so later sign-outs skip
                    // the credential check and select Account.
                    if (!ServiceLocator.Current.Settings.GetBool("HasCheckedForLegacyCredentials", false))
                    {
                        shouldAsk = ls.HasLegacyCredentials;
                        ServiceLocator.Current.Settings.AddOrUpdate("HasCheckedForLegacyCredentials", true);
                    }

		            if (shouldAsk)
		            {
                        await ((App)Xamarin.Forms.Application.Current).ShowLegacyDataMigrationPage();
                    }
                    else
                    {
                        ViewModel.Select(PageType.Account);
                    }
                }
		    });
		}
	}
}
