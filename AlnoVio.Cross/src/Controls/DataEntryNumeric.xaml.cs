/*
 * Numeric entry view. N/A writes a fixed number into both DataValue and UserInput before saving.
 * Save runs SaveCommand only when UserInput holds non-whitespace text.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using AlnoVio.Core.Models;
using AlnoVio.Cross.ViewModels;
using AlnoVio.Core;
using AlnoVio.Core.Helpers;

namespace AlnoVio.Cross.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DataEntryNumeric : BaseDataEntry<DataEntryNumericViewModel>
    {
        public DataEntryNumeric()
        {
            InitializeComponent();
        }

		void Na_Clicked(object sender, EventArgs e)
		{
            Logging.Logger.Info($"N/A clicked");
            var na = 867530.9;
			ViewModel.DataValue.Value = na;
			// Keeps UserInput in step with DataValue; the text comes from the double's ToString in
			// the current culture.
			ViewModel.UserInput = na.ToString();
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
