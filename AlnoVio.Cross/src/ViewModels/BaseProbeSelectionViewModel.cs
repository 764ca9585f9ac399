using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlnoVio.Cross.Extensions;
using AlnoVio.Cross.ViewModels;
using AlnoVio.Core;
using AlnoVio.Core.Events;
using AlnoVio.Core.Exceptions;
using AlnoVio.Core.Helpers;
using AlnoVio.Core.Models;
using AlnoVio.Core.Resources;
using AlnoVio.Core.Services;
using AlnoVio.Logging;
using Xamarin.Forms;

namespace AlnoVio.Cross.ViewModels
{
	/// <summary>
	/// Shared probe flow for screens that need a probe. It subscribes to probe status in the
	/// constructor and unsubscribes in Dispose, so each instance must be disposed.
	/// </summary>
	public abstract class BaseProbeSelectionViewModel<TParameter> : BaseViewModel<TParameter>, IProbeSelectionDelegate
	{
		protected readonly IBluetoothService BluetoothService;
		protected readonly IDialogService DialogService;
		
		/// <summary>
		/// Set only when the picker is cancelled and never cleared in this class. After that, every
		/// later RefreshProbes on this instance stops right after the Bluetooth check.
		/// </summary>
		private bool _isProbeSelectionCanceled = false;
		
		public IDevice SelectedProbe => BluetoothService?.SelectedProbe;
		public bool SelectedProbeHasColorAssigned => SelectedProbe?.HasColorAssigned ?? false;
		
		private bool _isConnectingToProbe;
		public bool IsConnectingToProbe { 
			get => _isConnectingToProbe; 
			set {
				_isConnectingToProbe = value; 
				OnPropertyChanged();
			}
		}
		
		private string _probeStatus;
		public string ProbeStatus
		{
			get => _probeStatus;
			set
			{
				_probeStatus = value;
				OnPropertyChanged();
			}
		}
		
		/// <summary>
		/// If the service or its list is null, the lifted comparison is false, so this reads "not
		/// multiple".
		/// </summary>
		public bool HasMultipleProbesAvailable => BluetoothService?.ActivatedProbes?.Count > 1;
		
		private IAsyncCommand _selectProbeCommand;
		public IAsyncCommand SelectProbeCommand
		{
			get
			{
				return _selectProbeCommand ?? (_selectProbeCommand = new AsyncCommand(SelectProbe, this));
			}
		}

		/// <summary>
		/// Used only to upper-case the probe-side colour name when matching against the saved
		/// colour.
		/// </summary>
		System.Globalization.CultureInfo cultureInfo;

		protected BaseProbeSelectionViewModel(ISettingsService settingsService, IBluetoothService bluetoothService, IDialogService dialogService) : base(settingsService)
		{
			BluetoothService = bluetoothService;
			DialogService = dialogService;
			var localizationService = App.Resolve<ILocalizationService>();
			this.cultureInfo = localizationService.GetSystemCultureInfo(false);
			// This handler keeps the instance reachable from the service until Dispose removes it.
			BluetoothService.OnProbeStatusChanged += OnProbeStatusChanged;
		}
		
		/// <summary>
		/// Order matters: Bluetooth check, cancel check, then keep a live probe, and only then
		/// choose by count. With none, alert. With one, connect it. With several, use the saved hex
		/// colour if it matches, otherwise ask the user.
		/// </summary>
		public async Task RefreshProbes(string defaultProbeColor = null)
		{
			OnPropertyChanged(nameof(HasMultipleProbesAvailable));
			
			var probes = BluetoothService.ActivatedProbes;
			
			Logger.Info($"Bluetooth status: {BluetoothService.Status}");
			if (BluetoothService.Status == BluetoothServiceStatus.Disabled)
			{
				// Attempt to enable Bluetooth -
				BluetoothService.Enable();
				
				Logger.Info($"Bluetooth status after Enable(): {BluetoothService.Status}");
				
				// Status is read again because Enable() may not take effect at once. If it is
				// still disabled, the user is sent to settings.
				if (BluetoothService.Status == BluetoothServiceStatus.Disabled)
				{
					// Bluetooth is disabled or unavailable - alert user and open the settings -
					await DialogService.DisplayAlertAsync(
						AppResources.BluetoothStatus_Disabled, null, AppResources.OkButtonLabel)
						.ConfigureAwait(false);
					
					Logger.Info("Opening Settings...");
					BluetoothService.OpenSettings();
				}
			}

			// Checked after the Bluetooth handling, so the Bluetooth alert still appears after a
			// cancelled pick.
			if (_isProbeSelectionCanceled == true) {
				Logger.Info($"Selected probe dialog was canceled: {_isProbeSelectionCanceled}");
				return;
			}

			// Leaves a probe that is connected or connecting alone, so a refresh never drops a
			// live connection.
			if (
				SelectedProbe?.Status == ProbeState.Connected ||
				SelectedProbe?.Status == ProbeState.Connecting
			)
			{
				Logger.Info($"{SelectedProbe} is already selected and is connected or is still connecting.");
				return;
			}
			
			if (probes.Count == 0)
			{
				// No activated probes available -
				Logger.Info("No activated probes. Alerting user...");
				await DialogService.DisplayAlertAsync(
					AppResources.NoActiveProbesAlert, null, AppResources.OkButtonLabel)
					.ConfigureAwait(false);
			} 
			else if (probes.Count == 1)
			{
				// Default to an active probe if that's all that is available -
				Logger.Info("Only 1 activated probe. Automatically selecting and connecting...");
				await SetSelectedProbe(probes.First()).ConfigureAwait(false);
			}
			else
			{
				KnownProbe activeProbe = null;
				if (!string.IsNullOrWhiteSpace(defaultProbeColor))
				{
					// Check if one of the activated probes matches our saved probe color for this program -
					Logger.Info("Attempting to find an activated " + ColorsHelper.GetColorNameForHex(defaultProbeColor) + " probe...");
					// Matching is by colour name, not raw hex, so two hex strings with the same
					// name count as a match. Upper-casing makes case irrelevant.
					activeProbe = probes.FirstOrDefault(x => ColorsHelper.GetColorNameForHex(x.Color).ToUpper(cultureInfo) == ColorsHelper.GetColorNameForHex(defaultProbeColor).ToUpper());
					if (activeProbe == null)
					{
						// Couldn't find an activated probe matching our group's default probe color -
						// Logging additional information (list of activated probes)
						// to help determine why it couldn't find the probe
						Logger.Info("Unable to find an activated " + ColorsHelper.GetColorNameForHex(defaultProbeColor) + " probe.");
						// Logging only; it doesn't affect which probe is picked.
						var activatedColorProbes = probes.Where(x => !string.IsNullOrWhiteSpace(x.Color));
						string activeColorProbesStr = $"There are {activatedColorProbes.Count()} activated probes with a color: ";
						foreach (var p in activatedColorProbes)
							activeColorProbesStr += "\n" + p.AliasOrName() + ": " + ColorsHelper.GetColorNameForHex(p.Color);
						Logger.Info(activeColorProbesStr);
					}
				}
				
				if (activeProbe != null)
				{
					// Found it! Probe is activated and ready to be used for this cook -
					Logger.Info(ColorsHelper.GetColorNameForHex(activeProbe.Color) + " probe (" + activeProbe.AliasOrName() + ") found. Automatically selecting and connecting...");
					await SetSelectedProbe(activeProbe).ConfigureAwait(false);
				}
				else
				{
					// Multiple probes available ...
					// ... Show probe selection prompt to let the user decide -
					Logger.Info($"{probes.Count} activated probes. User must select to connect.");
					// SelectProbe sets this while its picker is open, which stops a refresh from
					// stacking a second picker.
					if (Settings.GetBool("ProbeSelectionActive", false))
						return;
					await SelectProbe().ConfigureAwait(false);
				}
			}
		}
		
		/// <summary>
		/// Null is ignored. With no selection, select and connect. With a different probe selected,
		/// disconnect it first. Reselecting the current idle probe tries to connect it again.
		/// </summary>
		public async Task SetSelectedProbe(KnownProbe probe)
		{
			if (probe == null)
				return;

			Logger.Info("Setting selected probe to " + probe + "...");

			if (SelectedProbe == null)
			{
				// Shows "looking for" only while the service selects. It is cleared before
				// connecting, and status events then drive it.
				IsConnectingToProbe = true;
				ProbeStatus = AppResources.LookingFor + " " + probe.AliasOrName() + "...";
				await BluetoothService.SetSelectedProbe(probe).ConfigureAwait(false);
				IsConnectingToProbe = false;
				// SelectedProbe is read through the service, so changes must be announced by hand.
				OnPropertyChanged(nameof(SelectedProbe));
				OnPropertyChanged(nameof(SelectedProbeHasColorAssigned));
				
				try
				{
					// Only GATT probes connect on this thread, so only their
					// ProbeGattPairedToOsException reaches the catch below.
					ConnectSelectedProbe();
					
					// Warn if SelectedProbe is null after attempting to select a probe(because this method can attempt multiple times when being called from different places) -
					await WarnIfSelectedProbeIsNull().ConfigureAwait(false);
				}
				catch (ProbeGattPairedToOsException)
				{
					await WarnThatSelectedProbeIsLeAndPaired().ConfigureAwait(false);
				}
			}
			else if (SelectedProbe.Id != probe.Id || (
					SelectedProbe.Status != ProbeState.Connected && 
					SelectedProbe.Status != ProbeState.Connecting
				)
			)
			{
				
				if (SelectedProbe.Id != probe.Id)
				{
					Logger.Info(SelectedProbe + " is already selected. Automatically deselecting and disconnecting before setting " + probe + " as selected probe...");
					// Disconnect first so the old probe isn't left connected once the service
					// points at the new one.
					DisconnectSelectedProbe();
				
					IsConnectingToProbe = true;
					ProbeStatus = AppResources.LookingFor + " " + probe.AliasOrName() + "...";
					await BluetoothService.SetSelectedProbe(probe).ConfigureAwait(false);
					IsConnectingToProbe = false;
					OnPropertyChanged(nameof(SelectedProbe));
					OnPropertyChanged(nameof(SelectedProbeHasColorAssigned));

					try
					{
						ConnectSelectedProbe();
						
						// Warn if SelectedProbe is still null after attempting to select a probe(because this method can attempt multiple times when being called from different places) -
						await WarnIfSelectedProbeIsNull().ConfigureAwait(false);
					}
					catch (ProbeGattPairedToOsException)
					{
						await WarnThatSelectedProbeIsLeAndPaired().ConfigureAwait(false);
					}
				}
				else
				{
					try
					{
						ConnectSelectedProbe();
						
						await WarnIfSelectedProbeIsNull().ConfigureAwait(false);
					}
					catch (ProbeGattPairedToOsException)
					{
						await WarnThatSelectedProbeIsLeAndPaired().ConfigureAwait(false);
					}
				}
			}
		}

		public async Task SelectProbe()
		{

			Logger.Info("Showing probe selection prompt...");
			if (BluetoothService == null || DialogService == null) {
				Logger.Info("BluetoothService failed to load - dropping probe dialog for now...");
				return;
			}

			if (BluetoothService.ActivatedProbes.Count == 0)
			{
				// No activated probes available -
				Logger.Info("No activated probes. Alerting user...");
				await DialogService.DisplayAlertAsync(
					AppResources.NoActiveProbesAlert, AppResources.ActiveProbeRequired, AppResources.OkButtonLabel)
					.ConfigureAwait(false);
				return;	
			}

			if (SelectedProbe?.IsDishTempWriting() ?? false)
			{
				Logger.Info("Dishtemp still writing to configuration, skipping probe selection... ");
				await DialogService.DisplayAlertAsync(
					AppResources.DishTempWriting, AppResources.ConfigurationInProgress, AppResources.OkButtonLabel)
					.ConfigureAwait(false);
				return;	
			}

			// Cleared after the picker returns. RefreshProbes reads this to avoid opening a second
			// picker.
			Settings?.AddOrUpdate("ProbeSelectionActive", true);

			// The key is ToString(), and the selection is matched back by that same string. If two
			// probes give the same string, the first wins.
			var probeColorAndNames = BluetoothService.ActivatedProbes
				.Select(x => new KeyValuePair<string, string> (x.ToString(), x.Color));
			
			string selectedName = "";
			
			// The picker must run on the main thread. selectedName is only read after this await
			// completes.
			await Device.InvokeOnMainThreadAsync(async () =>
			{
				selectedName = await DialogService.DisplayColorPickerAsync(
					AppResources.SelectAProbe, probeColorAndNames, AppResources.CancelButton, true)
					.ConfigureAwait(false);
				
				Logger.Info("Selected probe name: " + selectedName);
			}).ConfigureAwait(false);

			Settings?.AddOrUpdate("ProbeSelectionActive", false);

			//check for invalid probe selection-
			if (String.Equals("iosCancel", selectedName) || selectedName == null)
			{
				_isProbeSelectionCanceled = true;
				Logger.Info("Invalid or No probe selection determined..");
				selectedName = null;
			}

			var selectedProbe = BluetoothService.ActivatedProbes
				.FirstOrDefault(x => x.ToString() == selectedName);
			
			if (selectedProbe != null)
			{
				Logger.Info("User selected " + selectedProbe + ".");
				await SetSelectedProbe(selectedProbe)
					.ConfigureAwait(false);
			}
		}
		
		private async Task WarnIfSelectedProbeIsNull()
		{
			// Warn the user if SelectedProbe is NULL so they're at least aware and can make their own decision
			// to try selecting a probe again -
			if (SelectedProbe == null)
			{
				Logger.Warn("There was a problem during probe selection. Alerting user...");
				ProbeStatus = String.Empty;
				await DialogService.DisplayAlertAsync(AppResources.ProbeSelectionError, AppResources.ProbeSelectionErrorTitle, AppResources.OkButtonLabel)
					.ConfigureAwait(false);
			}
		}
		
		private async Task WarnThatSelectedProbeIsLeAndPaired()
		{
			// The selection is cleared so another probe can still be chosen after this warning.
			ProbeStatus = String.Empty;
			
			// Clear the current selected probe from the Bluetooth service to allow a new probe to still be selected -
			await BluetoothService.SetSelectedProbe(null).ConfigureAwait(false);
			OnPropertyChanged(nameof(SelectedProbe));
			OnPropertyChanged(nameof(SelectedProbeHasColorAssigned));
			
			// Warn the user and display confirm dialog (to launch OS bluetooth settings) -
			var userConfirmed = await DialogService.DisplayConfirmAsync(AppResources.LeProbePairedToOSWarning, null,
					AppResources.Settings, AppResources.CancelButton)
					.ConfigureAwait(false);
			if (userConfirmed)
			{
				BluetoothService.OpenSettings();
			}
		}

		private void ConnectSelectedProbe()
		{
			// Connects only from Disconnected. A null probe also takes this branch, because null
			// != Disconnected.
			if (SelectedProbe?.Status != ProbeState.Disconnected)
			{
				if (SelectedProbe == null)
				{
					Logger.Warn("Unable to connect to selected probe because it is NULL.");
				}
				else
				{
					Logger.Warn($"Unable to connect to selected probe ({SelectedProbe.Name}) because its current status is {SelectedProbe.Status}.");
				}
				return;
			}

			// GATT Connect runs inline, so its exceptions propagate to SetSelectedProbe. The other
			// path runs on the thread pool, where exceptions stay in the discarded task, and its
			// status comes only from OnProbeStatusChanged.
			if(SelectedProbe.IsGattDevice)
			{
				// If any GattProbe, this line of code is handled synchronously - 
				SelectedProbe.Connect();
				
				// Update progress -
				ProbeStatus = SelectedProbe.AliasOrName() + " " + AppResources.ProbeConnecting + "...";
			}
			else
			{
				// If not GattProbe, handle asynchronously -
				Task.Run(() =>
				{
					SelectedProbe.Connect();
				});
			}
		}
		
		private void DisconnectSelectedProbe()
		{
			if (SelectedProbe == null)
				return;

			SelectedProbe.Disconnect();
		}

		/// <summary>
		/// Handles only events for the currently selected probe. Others are ignored.
		/// </summary>
		private void OnProbeStatusChanged(object service, ProbeNotificationArgs<ProbeState> args)
		{
			// Don't receive a probe status change update if there is no selected probe right now -
			if (SelectedProbe == null || args?.Device == null)
				return;
			
			// Update connecting flag when selected probe status changes -
			if (args.Device.Id == SelectedProbe.Id)
			{
				IsConnectingToProbe = (args.Device.Status == ProbeState.Connecting);
				
				// Update probe status for current selected probe: 
				ProbeStatus = SelectedProbe.AliasOrName()
				              + " " + ((SelectedProbe.Status != ProbeState.Unknown) ? SelectedProbe.ToLocalizedDescription(false) : "");

				// Non-GATT probes are deselected when they disconnect. GATT probes stay selected
				// so they can reconnect when found again.
				if (SelectedProbe.Status == ProbeState.Disconnected && !SelectedProbe.IsGattDevice)
				{
					// Deselect disconnected probe (so we do not attempt to connect to it
					// or any future probes -
					// Gatt probes will attempt to reconnect once they are discovered -
					BluetoothService.SetSelectedProbe(null);
					ProbeStatus = AppResources.NoProbeSelected;
				}
			}
		}

		public override void Dispose()
		{
			base.Dispose();
			// Unsubscribed before Disconnect, so the status change that Disconnect causes isn't
			// handled by a disposed instance.
			BluetoothService.OnProbeStatusChanged -= OnProbeStatusChanged;
			
			if (SelectedProbe != null) {
				SelectedProbe.Disconnect();
			}

			BluetoothService.SetSelectedProbe(null);
		}
	}
}
