/*
 * Page for starting a timed temperature log. The constructor makes the view model the probe
 * input's selection delegate and connects the probe input to this page as its temperature
 * delegate, so readings passed to Commit are stored in the view model's RecordedTemperature. When
 * the view model raises Saved, the page pops itself on the main thread. Each appearance
 * reinitializes the view model with a null argument.
 */
using System;
using AlnoVio.Core.Models;
using AlnoVio.Cross.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace AlnoVio.Cross.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class TimedLogStartPage : BasePage<TimedLogStartViewModel>, ITemperatureViewDelegate, IDisposable
	{
		public TimedLogStartPage()
		{
            InitializeComponent();

            NavigationPage.SetBackButtonTitle(this, "");

            Logging.Logger.Info("Creating new timed log...");
            this.ViewModel.Saved += ViewModel_Saved;
            this.probeInput.ProbeSelectionDelegate = this.ViewModel;
            this.probeInput.Connect(this);
        }

        public Temperature Minimum => null;

        public Temperature Maximum => null;

        public void Commit(Temperature temperature)
        {
            this.ViewModel.RecordedTemperature = temperature;
        }

        private void ViewModel_Saved(object sender, EventArgs e)
        {
            App.RunOnMainThread(async () =>
            {
                // Pops only when another page lies beneath this one, so a page that is the root of
                // its stack stays shown.
                if (this.Navigation.NavigationStack.Count > 1)
                    await this.Navigation.PopAsync().ConfigureAwait(false);
            });
        }

        public void Dispose()
        {
            this.ViewModel?.Dispose();
        }

        #region implementation
		protected override void OnAppearing()
		{
            base.OnAppearing();
            this.ViewModel.Init(null);
		}

        #endregion
    }
}
