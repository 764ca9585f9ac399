/*
 * Shows an alert chosen elsewhere in the app and returns the user to the Dashboard once the alert
 * is closed. The constructor subscribes to the App's alert-open events, which pass an alert id or
 * a title and body on to the view model. When the view model reports that closing has finished,
 * the page switches back to the Dashboard. Dispose undoes every subscription.
 */
using System;
using System.Threading.Tasks;
using AlnoVio.Cross.ViewModels;
using AlnoVio.Logging;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlnoVio.Cross.Views
{    
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AlertPage : BasePage<AlertViewModel>, IDisposable
    {
        public AlertPage()
        {
            (Application.Current as App).OnAlertOpenRequested += App_OnAlertOpenRequested;
            (Application.Current as App).OnAlertStringOpenRequested += App_OnAlertStringOpenRequested;
            this.ViewModel.OnCloseCompleted += OnCloseCompleted;

            this.InitializeComponent();
        }

        void App_OnAlertOpenRequested(int alertId, bool refresh = true)
        {
            this.ViewModel.SetAlert(alertId);
        }

        void App_OnAlertStringOpenRequested(string title, string body, bool refresh = true)
        {
            this.ViewModel.SetAlert(title, body);
        }

        private async void OnCloseCompleted(object sender, EventArgs args)
        {
            AlnoVio.Logging.Logger.Info("OnCloseCompleted()");

            try
            {
                // Page selection and closing the menu are sent through App.RunOnMainThread.
                App.RunOnMainThread(new Action(async () =>
                {
                    var mainPage = Application.Current.MainPage as MainPage;
                    // If the root page is not a MainPage, the menu selection is skipped, but
                    // PageSelectionChanged still runs.
                    if (mainPage != null)
                    {
                        mainPage.SelectItem(PageType.Dashboard);
                        mainPage.IsPresented = false;
                    }

                    (Application.Current as App).PageSelectionChanged(PageType.Dashboard);
                }));
            }
            catch (Exception ex)
            {
                AlnoVio.Logging.Logger.Error("Error popping Task page on completion: " + ex.Message);
            }
        }

        public void Dispose()
        {
            // Detaching these handlers releases the App's references to this page.
            this.ViewModel.OnCloseCompleted -= OnCloseCompleted;
            (Application.Current as App).OnAlertOpenRequested -= App_OnAlertOpenRequested;
            (Application.Current as App).OnAlertStringOpenRequested -= App_OnAlertStringOpenRequested;
            this.ViewModel.Dispose();
        }
    }
}
