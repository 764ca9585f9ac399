/*
 * Page tied to UtilityViewModel through BasePage; its XAML is compiled at build time and loaded in
 * the constructor.
 */
using AlnoVio.Cross.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlnoVio.Cross.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UtilityPage : BasePage<UtilityViewModel>
    {
        public UtilityPage()
        {
            InitializeComponent();
        }
    }
}
