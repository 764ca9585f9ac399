/*
 * Code-behind whose constructor only loads the view's XAML layout through InitializeComponent.
 */
#nullable enable

namespace AlnoVio.Cross.Controls
{
    using AlnoVio.Cross.Converters;
    using Xamarin.Forms;

    public partial class ChecklistValue : ContentView
    {
        public ChecklistValue()
        {
            this.InitializeComponent();
        }
    }
}
