/*
 * Yes/No/N/A answer view. Each button writes true, false or null into the view model's DataValue
 * and then runs SaveCommand, so one tap both records and saves the answer.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlnoVio.Cross.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DataEntryBoolean : BaseDataEntry<ViewModels.DataEntryBooleanViewModel>
    {
        public DataEntryBoolean()
        {
            InitializeComponent();
        }

        private void No_Clicked(object sender, EventArgs e)
        {
            Logging.Logger.Info($"No clicked");
            ViewModel.DataValue.Value = false;
            ViewModel.SaveCommand.Execute(null);
        }

        private void Na_Clicked(object sender, EventArgs e)
        {
            Logging.Logger.Info($"N/A clicked");
            // N/A is recorded as null, which keeps it distinct from a No answer of false.
            ViewModel.DataValue.Value = null;
            ViewModel.SaveCommand.Execute(null);
        }

        private void Yes_Clicked(object sender, EventArgs e)
        {
            Logging.Logger.Info($"Yes clicked");
            ViewModel.DataValue.Value = true;
            ViewModel.SaveCommand.Execute(null);
        }
    }
}
