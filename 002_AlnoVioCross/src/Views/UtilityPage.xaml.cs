using AlnoVio.Cross.ViewModels;
using AlnoVio.Cross.Views.Base;
using AlnoVio.Cross.Views.Dispatch;
using AlnoVio.Cross.Views.Home;
using AlnoVio.Cross.Views.Report;
using AlnoVio.Cross.Views.Scan;
using AlnoVio.Cross.Views.Scan.Components;
using AlnoVio.Cross.Views.Settings;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlnoVio.Cross.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UtilityPage : BasePage<UtilityViewModel>
    {
        /// <summary>
        /// The view model type comes from BasePage's type argument, which must match
        /// x:TypeArguments in the XAML.
        /// </summary>
        public UtilityPage()
        {
            InitializeComponent();
        }
    }
}
