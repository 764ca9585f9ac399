/*
 * Builds the dashboard's start address from stored settings and the device platform. The account
 * name, credentials, group id and auth token are all re-read from Settings on each property
 * access, so nothing is cached in the view model. DefaultUri combines them: a token plus a
 * positive group id selects the group's location dashboard, and credentials or an account name
 * select the session page. Otherwise it falls back to a fixed external address. The constructor
 * resolves customer-info and dialog services and schedules a customer-info refresh on the main
 * thread, then logs the resulting DefaultUri.
 */
using System;
using System.Text;

using System.Diagnostics.CodeAnalysis;
using AlnoVio.Cross.Services;
using AlnoVio.Core.Services;
using AlnoVio;
using AlnoVio.Logging;
using AlnoVio.Cross;

namespace AlnoVio.Cross.ViewModels
{
    [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
    public class DashboardViewModel : BaseViewModel
    {
        private readonly IDeviceInfoService _deviceInfoService;

        public string Account
        {
            get
            {
                // A non-empty stored "AccountName" wins; only when it is missing or empty does the
                // platform's account settings supply the name, which may still be null.
                var accountName = Settings.GetString("AccountName", string.Empty);
                return !String.IsNullOrEmpty(accountName)
                       ? accountName
                       : Settings.GetAccountSettings(_deviceInfoService.Platform)?.AccountName;
            }
        }

        public string Username
        {
            get { return _credentials.Username; }
        }

        public string Password
        {
            get { return _credentials.Password; }
        }

        /// <summary>
        /// Never null: when no account settings exist for the platform, an empty AccountSettings is
        /// returned, so Username and Password read its defaults rather than throwing.
        /// </summary>
        private AccountSettings _credentials
        {
            get
            {
                return Settings.GetAccountSettings(_deviceInfoService.Platform)
                    ??
                    new AccountSettings();
            }
        }

        public int GroupId
        {
            get {
               // Defaults to 0 when unset, and DefaultUri treats any value of 0 or less as no
               // group.
               return Settings.GetInt("GroupId", 0);
            }
        }

        public string AuthToken
        {
            get { return Settings.GetUserToken()?.AuthToken; }
        }

        private bool IsAssessmentUser
        {
            get
            {
                return Settings.GetBool("IsAssessmentUser", false);
            }
        }

        public Uri DefaultUri
        {
            get
            {

                Uri uri = null;
                var baseUrl = _deviceInfoService.GetBaseUrlWithEndingSlash();
                Logger.Warn($"GroupID: { this.GroupId } - AuthToken: { !String.IsNullOrWhiteSpace(this.AuthToken) }");
                if (!String.IsNullOrWhiteSpace(this.AuthToken) && this.GroupId > 0)
                {

                    // The base URL is concatenated directly, so this relies on it ending in a
                    // slash; with group 12 it yields "<base>groups/12/location_dashboard".
                    uri = new Uri($"{baseUrl}groups/{this.GroupId}/location_dashboard");

                } else if (_credentials.IsValid || this.Account != null)
                {
                    // Reached when the token or group id is missing but valid credentials or an
                    // account name exist.
                    uri =  new Uri(baseUrl  + "session");
                } else
                {
                    uri = new Uri("https://www.vendor-site.example");
                }

                Logger.Warn($"Default Uri: {uri}");
                return uri;
            }
            
        }


        public DashboardViewModel(ISettingsService settingsService, IDeviceInfoService deviceInfoService)
            : base(settingsService)
        {
            _deviceInfoService = deviceInfoService;
            var _customerInfoService = ServiceLocator.Current.Resolve<ICustomerInfoService>();

            var _dialogService = ServiceLocator.Current.Resolve<IDialogService>();
           
            _dialogService.ShowLoading("Pulling CustomerInfo...");

            App.RunOnMainThread(async () =>
            {
                // The refresh is awaited before DefaultUri is logged, so the logged address
                // reflects the refreshed settings.
                await _customerInfoService.RefreshCustomerInfo(false);
                Logger.Info($"Default URI on Load: {this.DefaultUri}");

            });

            _dialogService.HideLoading();


        }
    }
}
