/*
 * Drives a temperature entry read from a Bluetooth probe. The constructor resolves the Bluetooth
 * service and flags a dish-temperature probe from the selected probe's name. It passes that flag
 * to TouchDTDelegate and shows the view. The entry is valid once a temperature has been received,
 * and Save forwards it to the wizard when one is attached.
 */
using System.Threading.Tasks;
using AlnoVio.Cross.Services;
using AlnoVio.Core.Models;
using AlnoVio.Core.Services;
using AlnoVio.Core.Resources;
using Plugin.Media;
using AlnoVio.Logging;

namespace AlnoVio.Cross.ViewModels
{
	public class DataEntryProbeViewModel : DataEntryViewModel<TemperatureChecklistValue>
    {
        readonly IBluetoothService Bluetooth;

		public override string DisplayDescription
		{
			get
			{
				// Returns empty text before an item is assigned; a blank description falls back to
				// formatted probe instructions with the item name, otherwise the description is
				// trimmed.
				if (this.ChecklistItem == null)
					return string.Empty;
				
				if (string.IsNullOrWhiteSpace(this.ChecklistItem.Description))
					return string.Format(AppResources.ProbeInstructions, this.ChecklistItem.Name);
				
				return this.ChecklistItem.Description.Trim();
			}
		}

		public DataEntryProbeViewModel(IFileSystemService fileSystemService)
        {
            Bluetooth = App.Resolve<IBluetoothService>();
			// If the service, the selected probe or its name is null, the chain yields null and
			// the flag becomes false.
			IsDishTemp = Bluetooth?.SelectedProbe?.Name?.Contains("TMW012BT") ?? false;
			TouchDTDelegate(this.IsDishTemp);
			_fileSystemService = fileSystemService;
			Show();
        }


		public override bool IsValid
		{
			get
			{
                // Only the presence of a temperature is checked here; range checks are not made.
                return DataValue != null && DataValue.Temperature != null;
			}
		}

        protected override async Task Save()
		{
			if (Wizard != null)
				await Wizard.Save(DataValue);
		}
    }
}
