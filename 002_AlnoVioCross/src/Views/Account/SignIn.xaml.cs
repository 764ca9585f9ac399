using Acr.UserDialogs;
using AlnoVio.Cross.Commons;
using AlnoVio.Cross.Core;
using AlnoVio.Cross.Cross;
using AlnoVio.Cross.Services.Base;
using HtmlLabel.Forms.Plugin.Abstractions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlnoVio.Cross.Views.Account
{
    public partial class SignIn : ContentPage
    {
        public SignIn()
        {
            // The XAML declares no content, so this page shows nothing.
            InitializeComponent();
        }
      
    }
}
