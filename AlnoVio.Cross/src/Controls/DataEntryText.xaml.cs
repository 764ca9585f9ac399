/*
 * Code-behind for a text data-entry control whose buttons write into its view model and then run
 * the view model's save command. The N/A button stores a fixed marker string and saves without any
 * check, while the Save button logs the input and saves only valid input.
 */
using System;

using AlnoVio.Cross.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlnoVio.Cross.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DataEntryText : BaseDataEntry<DataEntryTextViewModel>
    {
        public DataEntryText()
        {
            InitializeComponent();
        }

        void Na_Clicked(System.Object sender, System.EventArgs e)
        {
            Logging.Logger.Info("N/A clicked");
            // The same marker goes into both the input and the stored value, so the two stay in
            // step.
            ViewModel.UserInput = "USERSELECTEDNA";
            ViewModel.DataValue.Value = "USERSELECTEDNA";
            ViewModel.SaveCommand.Execute(null);
        }

        void Save_Clicked(System.Object sender, System.EventArgs e)
        {
            Logging.Logger.Info("Save clicked (Input=" + ViewModel.UserInput + ")");
            // Invalid input is logged but not saved; the N/A path skips this check.
            if (!ViewModel.IsValid) return;
            ViewModel.SaveCommand.Execute(null);
        }
    }
}
