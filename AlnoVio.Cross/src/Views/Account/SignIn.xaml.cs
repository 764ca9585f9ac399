/*
 * Code-behind for a content page whose constructor only builds the layout declared in its XAML.
 */
using Acr.UserDialogs;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlnoVio.Cross.Views.Account
{
    public partial class SignIn : ContentPage
    {
        public SignIn()
        {
            InitializeComponent();
        }
      
    }
}
