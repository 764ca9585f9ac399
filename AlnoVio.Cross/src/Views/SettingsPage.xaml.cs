/*
 * Settings screen that asks its view model to refresh each time the page appears, and skips the
 * call when no view model is set.
 */
using AlnoVio.Cross.ViewModels;
using Xamarin.Forms.Xaml;

namespace AlnoVio.Cross.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : BasePage<SettingsViewModel>
    {
        public SettingsPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            ViewModel?.Refresh();
        }
    }
}
