/*
 * Generic base for data-entry views. The constructor sets the binding context to a TViewModel
 * resolved from the service locator, and the photo and text handlers forward to that view model.
 */
using System;
using System.Runtime;
using AlnoVio.Cross.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlnoVio.Cross.Controls
{
    public class BaseDataEntry<TViewModel> : ContentView, IDisposable where TViewModel : class, IDataEntryViewModel
    {
        protected TViewModel ViewModel => BindingContext as TViewModel;

        public BaseDataEntry()
        {
            BindingContext = ServiceLocator.Current.ResolveDataEntryViewModel<TViewModel>();
        }

        public virtual async void Add_Photo(object sender, EventArgs e)
        {
            await ViewModel.Add_Photo();
        }

        public virtual void Add_Text(object sender, EventArgs e)
        {
            ViewModel.Add_Text();
        }

        public virtual void Dispose()
        {
        }
    }
}
