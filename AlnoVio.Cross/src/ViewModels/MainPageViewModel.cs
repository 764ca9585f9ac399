/*
 * Main page view model with no members of its own beyond what BaseViewModel provides.
 */
using AlnoVio.Core.Services;

namespace AlnoVio.Cross.ViewModels
{
    public class MainPageViewModel : BaseViewModel
    {
        public MainPageViewModel(ISettingsService settings) : base(settings)
        {

        }
    }
}
