/*
 * Page for entering a timed temperature log: the probe input reports committed temperatures back
 * to this page, which stores them on the view model, and the page leaves itself once the view
 * model raises Saved.
 */
using System;
using System.Threading.Tasks;
using AlnoVio.Core.Models;
using AlnoVio.Cross.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlnoVio.Cross.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TimedLogTaskEntryPage : BasePage<TimedLogTaskEntryViewModel>, IDisposable, ITemperatureViewDelegate
    {
        public TimedLogTaskEntryPage()
        {
            InitializeComponent();

            NavigationPage.SetBackButtonTitle(this, string.Empty);

            ViewModel.Saved += ViewModel_Saved;

            probeInput.ProbeSelectionDelegate = ViewModel;
            // Passing the page as the temperature delegate is what routes probe readings into
            // Commit and supplies the null bounds below.
            probeInput.Connect(this);
        }

        public Temperature Minimum => null; // Timed logs don't have a minimum

        public Temperature Maximum => null; // Timed logs don't have a maximum

        public void Commit(Temperature temperature)
        {
            ViewModel.RecordedTemperature = temperature;
        }

        public void Dispose()
        {
            this.ViewModel?.Dispose();
        }

        private async void ViewModel_Saved(object sender, EventArgs e)
        {
            // Popping only runs when another page lies beneath this one, so a page shown as the
            // stack's root is never popped.
            if(Navigation.NavigationStack.Count > 1)
            {
                await Navigation.PopAsync().ConfigureAwait(false);
            }
        }
    }
}
