/*
 * Manual temperature entry view. The N/A button stores a fixed Celsius Temperature in DataValue
 * and saves it. Save runs the view model's SaveCommand only when UserInput holds non-whitespace
 * text.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using AlnoVio.Core.Models;
using AlnoVio.Cross.ViewModels;

namespace AlnoVio.Cross.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DataEntryManualTemp : BaseDataEntry<DataEntryManualTempViewModel>
	{
		public DataEntryManualTemp()
		{
			InitializeComponent();
		}

		void Na_Clicked(object sender, EventArgs e)
		{
            Logging.Logger.Info($"N/A clicked");
            // The N/A reading is this fixed number in Celsius; DataEntryNumeric writes the same
            // number for its own N/A.
            var na = new Temperature(867530.9, TemperatureUnit.Celsius);
			ViewModel.DataValue.Temperature = na;
            ViewModel.SaveCommand.Execute(null);
        }

        void Save_Clicked(object sender, EventArgs e)
        {
            Logging.Logger.Info($"Save clicked (Input={ViewModel.UserInput})");
            if (string.IsNullOrEmpty(ViewModel.UserInput)) return;
            if (string.IsNullOrWhiteSpace(ViewModel.UserInput)) return;
            ViewModel.SaveCommand.Execute(null);
        }
	}
}
