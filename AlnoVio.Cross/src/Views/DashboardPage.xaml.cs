/*
 * Shows a web view that is signed in only after a token check, and refreshes when the page
 * appears, when the app reports the dashboard as selected, and when the refresh control's command
 * runs. Refresh starts ShowPage without awaiting it and then reloads the web view. ShowPage awaits
 * RefreshTokenIfNecessary and then, on the main thread, either authenticates the web view with the
 * view model's credentials or hides it. RefreshTokenIfNecessary reads shared settings and the sync
 * service's lock flag. It refreshes tokens only when no sync is running and the lock is free, and
 * it releases the lock in finally.
 */
using System;
using System.Threading.Tasks;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Resources;
using AlnoVio.Core.Services;
using AlnoVio.Cross.Services;
using AlnoVio.Cross.ViewModels;
using AlnoVio.Logging;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlnoVio.Cross.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class DashboardPage : BasePage<DashboardViewModel>
	{
		public DashboardPage()
		{
			InitializeComponent();

			((App)Application.Current).OnPageSelectionChanged += App_OnPageSelectionChanged;

			// The refresh control runs the same path as appearing and page selection.
			refresh.Command = new Command(Refresh);
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();

			Refresh();
		}

		void App_OnPageSelectionChanged(PageType obj)
		{
			if (obj == PageType.Dashboard)
				Refresh();
		}

		async Task<bool> RefreshTokenIfNecessary()
		{
			var deviceInfoService = ServiceLocator.Current.Resolve<IDeviceInfoService>();
			var account = ServiceLocator.Current.Settings.GetAccountSettings(deviceInfoService?.Platform);

			var setting = ServiceLocator.Current.Settings;
			// A null account gives false here, so only valid tokens or a valid platform account
			// count as authenticated.
			var authenticated = setting.IsTokensValid() || account?.IsValid == true;

			var dataService = ServiceLocator.Current.Resolve<IApiDataService>();
			var sync = ServiceLocator.Current.Resolve<ISyncService>();
			var maintenanceService = ServiceLocator.Current.Resolve<IMaintenanceService>();
			var dialogService = ServiceLocator.Current.Resolve<IDialogService>();

			var isLoadTime = setting.AllowDashboardLoadingTimer;
			var customerInfoService = ServiceLocator.Current.Resolve<ICustomerInfoService>();

			//Check if tokens are being refreshed too often! This means tokens are most likely invalid everytime this is called!
			if (setting.IsTokensValid() && !setting.IsTokenExpired())
			{
				Logger.Warn($"Tokens refreshing too soon... This will wait => GroupID: {ViewModel.GroupId}");
				if (ViewModel.GroupId == 0)
				{
					await customerInfoService.RefreshCustomerInfo(true);
					Logger.Warn($"GroupID After Refresh: {ViewModel.GroupId}");
				}

				return true;
			}

			// This wait runs once: the flag is cleared before waiting, so later calls skip it. An
			// exception from the wait is logged and the check goes on.
			if (isLoadTime)
			{
				Logger.Info("Waiting 15 seconds prior to RefreshTokenIfNecessary()");
				setting.AllowDashboardLoadingTimer = false; //Set to false since everything is in place here.
				try
				{
					await Task.Delay(60000); //Trying 60 seconds...
				}
				catch (Exception e)
				{
					Logger.Error(e.Message);
				}
			}

			if (!authenticated) //Tokens are not establish. Not authenticated
				return false;

			// While a credential swap or refresh is already under way, the call reports success
			// and does not start another refresh.
			if (setting.PerformCredentialSwapAction || setting.PerformCredentialTokenRefreshAction || setting.IsCredentialRefreshing)
				return true;

			var lockTaken = false;
			try
			{
				Logger.Info("Attempting to RefreshTokens() if necessary from RefreshTokenIfNecessary().");
				if (sync != null && !sync.IsFullSyncRunning && !sync.IsSyncCustomerInfoRunning && !sync.IsSyncLocked)
				{
					sync.IsSyncLocked = true;
					// lockTaken records that this call set the lock, so finally clears only a lock
					// it took.
					lockTaken = true;
					var shouldForceSync = setting.isMidPointExpired();
					Logger.Info($"Locking sync flag. Starting to refresh. Should force sync: {shouldForceSync}");
					authenticated = await dataService.RefreshTokens(forceRefresh: shouldForceSync, validateToken: true).ConfigureAwait(false);

					Logger.Info($"RefreshTokens() RefreshTokens is successful?: {authenticated}");
				}
			}
			catch (UnauthorizedAccessException e)
			{
				// An unauthorized refresh signs the app out: it cancels pending maintenance, sends
				// an authentication change of false and shows an alert. Failures in these steps
				// are only logged.
				Logger.Error(e.Message);
				try
				{
					authenticated = false;
					maintenanceService.CancelPendingActivities();

					((App)Application.Current).DispatchAuthenticationChanged(false, false);

					await dialogService.DisplayAlertAsync(AppResources.AuthError, null, AppResources.OkButtonLabel).ConfigureAwait(false);
				}
				catch (Exception ex)
				{
					Logger.Error(ex.Message);
				}
			}
			finally
			{
				if (sync != null && lockTaken)
					sync.IsSyncLocked = false;
			}

			return authenticated;
		}

		void Refresh()
		{
			ShowPage();

			webView?.Reload();
		}

		async void ShowPage()
		{
			var authenticated = await RefreshTokenIfNecessary().ConfigureAwait(false);

			// ConfigureAwait(false) above may resume off the UI thread, so the web view is changed
			// back on the main thread.
			App.RunOnMainThread(() =>
			{
				Task.Delay(500);
				if (authenticated)
				{
					webView.IsVisible = true;
					webView.AuthUri = ViewModel.DefaultUri.AbsoluteUri;
					webView.Authenticate(ViewModel.Username, ViewModel.Password, ViewModel.AuthToken);
				}
				else
				{
					webView.IsVisible = false;
					webView.AuthUri = "https://www.product-home.example";
				}
			});
		}
	}
}
