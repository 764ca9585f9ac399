/*
 * Connects the page's controls to its view model: the view model refreshes each time the page
 * appears, and the search and stop actions are forwarded to it. Turning on Bluetooth either shows
 * an alert or schedules a later refresh.
 */
using System;
using System.Threading.Tasks;
using AlnoVio.Cross.Extensions;
using AlnoVio.Core.Resources;
using AlnoVio.Cross.ViewModels;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Device = Xamarin.Forms.Device;

namespace AlnoVio.Cross.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ProbeSettingsPage : BasePage<ProbeSettingsViewModel>
	{
		public ProbeSettingsPage()
		{
			this.InitializeComponent ();

			// searchButton is only set once InitializeComponent has run, so the command has to be
			// assigned after that call.
			searchButton.Command = new Command(Search);
		}

        protected override void OnAppearing()
        {
            base.OnAppearing();

            ViewModel.Refresh();

        }

        void TurnOnBluetooth_Clicked(object sender, EventArgs e)
        {
            // If this returns false, an alert is shown and the view model is not refreshed.
            if (!ViewModel.TurnOnBluetooth())
            {
                this.Alert("Bluetooth Not Enabled", "Bluetooth may not be available on your device. Check your hardware configuration or try enabling it with your settings app.", "OK");
            }
            else
            {
                Task.Delay(3000)                    // wait 3 sec to adapter to turn on
                    .ContinueWith(t => App.RunOnMainThread(() =>
                    {
                        ViewModel.Refresh();

                    }));
            }
        }

        void Search()
        {
            ViewModel.Search();
        }
        void Stop_Clicked(object sender, EventArgs e)
        {
            ViewModel.Stop();
        }
    }
}
