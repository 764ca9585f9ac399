/*
 * Base page that resolves its view model of type TViewModel from the service locator at
 * construction and sets it as the binding context, which subclasses then read through the typed
 * ViewModel property.
 */
using System.Runtime.CompilerServices;
using AlnoVio.Cross.Services;
using AlnoVio.Cross.ViewModels;
using Xamarin.Forms;

namespace AlnoVio.Cross.Views
{
    public class BasePage<TViewModel> : ContentPage where TViewModel : BaseViewModel
    {
        protected System.Diagnostics.Stopwatch StopWatch;
        private bool stopWatchActive;
        /// <summary>
        /// Uses an "as" cast, so this yields null if BindingContext is later replaced with an
        /// object of another type.
        /// </summary>
        protected TViewModel ViewModel => BindingContext as TViewModel;

        #region Constructor Management

        public BasePage()
        {
            // Set in the constructor, so ViewModel is available to subclass constructors and
            // lifecycle overrides.
            BindingContext = ServiceLocator.Current.ResolveViewModel<TViewModel>();
            StopWatch = new System.Diagnostics.Stopwatch();
        }

        #endregion

        #region Page Lifecycle Management

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        #endregion

        public void ToggleStop([CallerMemberName] string source = null)
        {
        }
    }
}
