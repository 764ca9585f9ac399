/*
 * Hosts a probe reading control and acts as its delegate. A committed temperature is wrapped with
 * the entry's limits, photo path and custom text, then saved after a short delay on the main
 * thread. A dish temperature probe is connected when the control is built and disconnected on
 * dispose. Adding a photo or text disconnects the probe for the duration, then reconnects and
 * resets it.
 */
using System;
using AlnoVio.Core.Models;
using AlnoVio.Core.Resources;
using AlnoVio.Cross.ViewModels;
using AlnoVio.Logging;
using Xamarin.Forms;
using AlnoVio.Core.Contracts.Services;
using System.Threading.Tasks;
using AlnoVio.Cross.Services;

namespace AlnoVio.Cross.Controls
{
	public partial class DataEntryProbe : BaseDataEntry<DataEntryProbeViewModel>, ITemperatureViewDelegate
	{
						
		/// <summary>
		/// Null when the view model has no value yet.
		/// </summary>
		public Temperature Minimum => ViewModel.DataValue?.Minimum;
		public Temperature Maximum => ViewModel.DataValue?.Maximum;

		public DataEntryProbe(IProbeSelectionDelegate probeSelectionDelegate)
		{

			InitializeComponent();
            // Must be set before the check below, because pre-connecting needs a delegate and a
            // dish temperature reading.
            probeReading.ProbeSelectionDelegate = probeSelectionDelegate;

            if (probeReading?.ProbeSelectionDelegate != null && probeReading.IsDishTemp)
            {
                Logger.Info("Pre-Loading DishTemp Connection... ");
                Connect();
                ViewModel?.Show();
            }       
		}

		#region ITemperatureViewDelegate

		public void Connect()
		{
			probeReading.Connect(this);
			ViewModel?.Show();
        }
		public void Disconnect()
		{
			probeReading.Disconnect();
			ViewModel?.Show();
		}
		public void Reset()
		{
			probeReading.Reset();
			ViewModel?.Show();
		}

		public void Commit(Temperature temperature)
		{

			if (temperature is null)
			{
				Logger.Warn("Temp committed with NULL temperature - skipping save...");
				return;
			}

			Logger.Info($"Temp committed (Temp={temperature?.Degrees})");
			ViewModel.DataValue = new TemperatureChecklistValue(temperature
								, Minimum
								, Maximum
								, ViewModel.PhotoPath
								, ViewModel.CustomText);

			// Save runs about 1.75 seconds later and is marshalled to the main thread, since the
			// continuation may run off it.
			Task.Delay(1750).ContinueWith(t => App.RunOnMainThread(() =>
			{
				ViewModel.SaveCommand.Execute(null);
			}));
		}

		#endregion

		public override void Dispose()
		{
			base.Dispose();
			// Same condition as the constructor's pre-connect.
			if (probeReading?.ProbeSelectionDelegate != null && probeReading.IsDishTemp)
			{
                Logger.Info("Dumping DishTemp Connection... ");
				Disconnect();
			}

			probeReading.Dispose();
		}

		void ToggleFullDescription(object sender, EventArgs e)
		{
		}

		public override async void Add_Photo(object sender, EventArgs e)
		{
			// The probe stays disconnected while the photo flow runs, then is reconnected and
			// reset so a fresh reading starts.
			Disconnect();
			await ViewModel.Add_Photo();
			Connect();
			Reset();
		}

		public override void Add_Text(object sender, EventArgs e)
		{
            Disconnect();
            ViewModel.Add_Text();
			Connect();
			Reset();
		}

		private void Na_Clicked(object sender, EventArgs e)
		{
			Logger.Info("N/A clicked");
			// Sets a fixed Celsius value on the existing value instead of creating one, so
			// DataValue must not be null here.
			var translatedTemp = new Temperature(867530.9, TemperatureUnit.Celsius);
            ViewModel.DataValue.Temperature = translatedTemp;
			ViewModel.SaveCommand.Execute(null);
		}

		public void CaptureSecondaryValue(object sender, EventArgs e)
        {
            // Saves the reading control's maximum rather than a live reading, in the same way
            // Commit does.
            var max = probeReading.GetMax();
            if (max is null)
            {
                Logger.Warn("Temp committed with NULL temperature - skipping save...");
                return;
            }

			ViewModel.DataValue = new TemperatureChecklistValue(max
								, Minimum
								, Maximum
								, ViewModel.PhotoPath
								, ViewModel.CustomText);

			Task.Delay(1750).ContinueWith(t => App.RunOnMainThread(() =>
			{
				ViewModel.SaveCommand.Execute(null);
			}));
        }
	}
}
