/*
 * Drives the probe settings screen. It mirrors the Bluetooth service's status into bindable flags,
 * keeps a dictionary of known probes keyed by Id, and lets the user activate or deactivate the
 * selected probe. Service events add to the dictionary and raise change notifications. ProbesList
 * regroups the dictionary on each read into active probes (non-blank Key) and available ones
 * (blank Key). Refresh reloads the colour settings and rebuilds the dictionary; it runs when
 * scanning stops and whenever the activated set changes. Activation first asks for a colour or an
 * alias, depending on those settings, then hands the probe to the service.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Collections;
using Xamarin.Forms;

using AlnoVio.Core;
using AlnoVio.Core.Models;
using AlnoVio.Core.Services;
using AlnoVio.Core.Exceptions;
using AlnoVio.Core.Helpers;
using AlnoVio.Core.Events;
using AlnoVio.Core.Resources;
using AlnoVio.Logging;

namespace AlnoVio.Cross.ViewModels
{
    public class ProbeSettingsViewModel : BaseViewModel
    {
        private readonly IBluetoothService _bluetoothService;
        private readonly IDialogService _dialogService;
        private readonly IDeviceInfoService _deviceInfoService;

        /// <summary>
        /// These flags read the service status live, so the view sees a change only when a
        /// notification is raised, as the status handler and Refresh do.
        /// </summary>
        public bool IsScanning
        {
            get { return _bluetoothService.Status == BluetoothServiceStatus.Searching; }
        }

        public bool CanSearch
        {
            get { return _bluetoothService.Status == BluetoothServiceStatus.Available; }
        }

        public bool CanTurnOnBluetooth
        {
            get { return _bluetoothService.Status == BluetoothServiceStatus.Unavailable; }
        }

        /// <summary>
        /// Set by Refresh from the UseProbeColors setting, which defaults to false; Activate uses
        /// it to choose the colour prompt over the alias prompt.
        /// </summary>
        public bool CanAssignProbeColors
        {
            get;
            private set;
        }

        public string StatusMessage
        {
            get
            {
                switch (_bluetoothService.Status)
                {
                    case BluetoothServiceStatus.Unavailable:
                        return AppResources.BluetoothStatus_Unavailable;

                    case BluetoothServiceStatus.Searching:
                        return AppResources.BluetoothStatus_Starting;

                    case BluetoothServiceStatus.Available:
                        // While Bluetooth is available, an empty dictionary gives the no-probes
                        // message instead of the ready one.
                        if (this.Probes.Count == 0)
                        {
                            return AppResources.BluetoothStatus_NoProbes;
                        }

                        return AppResources.BluetoothStatus_Ready;

                    default:
                        return AppResources.BluetoothStatus_Ready;
                }
            }
        }

        /// <summary>
        /// A blank Key marks a probe that is not active, so only such a probe can be activated and
        /// only a keyed one can be deactivated; with no selection, both flags are false.
        /// </summary>
        public bool CanActivate
        {
            get
            {
                if (SelectedProbe == null)
                {
                    return false;
                }
                return String.IsNullOrWhiteSpace(this.SelectedProbe.Key);
            }
        }

        public bool CanDeactivate
        {
            get
            {
                if (SelectedProbe == null)
                {
                    return false;
                }
                return !String.IsNullOrWhiteSpace(this.SelectedProbe.Key);
            }
        }

        public IDictionary<Guid, KnownProbe> Probes { get; set; } = new ConcurrentDictionary<Guid, KnownProbe>();

        /// <summary>
        /// Held by ProbesList, discovery and Refresh so that reading and rebuilding the dictionary
        /// do not interleave.
        /// </summary>
        private Object ProbesLockHandle = new Object();
        /// <summary>
        /// New groups are built on every read. Example: two keyed probes and one unkeyed probe give
        /// [Active(2), Available(1)]; an empty group is left out, so with no probes the list is
        /// empty.
        /// </summary>
        public List<ProbeGroup> ProbesList
        {
            get
            {
                lock (this.ProbesLockHandle)
                {
                    var list = new List<ProbeGroup>();

                    var activeProbes = new ProbeGroup(AppResources.Active, "A");
                    var availableProbes = new ProbeGroup(AppResources.Available, "A");

                    foreach (var probe in Probes.Values)
                    {
                        var group = String.IsNullOrWhiteSpace(probe.Key) ? availableProbes : activeProbes;

                        group.Add(probe);
                    }

                    if (0 < activeProbes.Count)
                    {
                        list.Add(activeProbes);
                    }
                    if (0 < availableProbes.Count)
                    {
                        list.Add(availableProbes);
                    }

                    return list;
                }
            }
        }

        private KnownProbe selectedProbe;
        public KnownProbe SelectedProbe
        {
            get
            {
                return this.selectedProbe;
            }
            set
            {
                this.selectedProbe = value;
                // CanActivate and CanDeactivate depend on the selection, so they are re-raised
                // with it.
                OnPropertyChanged("SelectedProbe");
                OnPropertyChanged("CanActivate");
                OnPropertyChanged("CanDeactivate");
            }
        }

        private IList<string> _probeColors;
        public IList<string> ProbeColors
        {
            get
            {
                return _probeColors;
            }
            set
            {
                _probeColors = value;
                OnPropertyChanged("ProbeColors");
            }
        }

        private IAsyncCommand _activateCommand;
		public IAsyncCommand ActivateCommand
        {
            // Created on first access and reused afterwards.
            get { return _activateCommand ?? (_activateCommand = new AsyncCommand(Activate)); }
        }

        private IAsyncCommand _deactivateCommand;
        public IAsyncCommand DeactivateCommand
        {
            get { return _deactivateCommand ?? (_deactivateCommand = new AsyncCommand(Deactivate)); }
        }

        public ProbeSettingsViewModel(ISettingsService settingsService, IBluetoothService bluetoothService, IDialogService dialogService, IDeviceInfoService deviceInfoService) : base(settingsService)
		{
			_bluetoothService = bluetoothService;
            _dialogService = dialogService;
            _deviceInfoService = deviceInfoService;

            _bluetoothService.OnStatusChanged += Bluetooth_OnStatusChanged;
            _bluetoothService.OnProbeDiscovered += Bluetooth_OnProbeDiscovered;
            _bluetoothService.OnProbeStatusChanged += Bluetooth_OnProbeStatusChanged;
            _bluetoothService.OnActivatedProbesChanged += Bluetooth_OnActivatedProbesChanged;
        }

        public bool TurnOnBluetooth()
        {
            return _bluetoothService.Enable();
        }

		public void Search()
        {
			_bluetoothService.StartScanning(30000);
		}

        public void Stop()
        {
			_bluetoothService.StopScanning();
            // Stopping a scan is followed by Refresh so the list and status show what the scan
            // found.
            Refresh();
        }

        #region Bluetooth Events

        void Bluetooth_OnStatusChanged(object service, BluetoothStatusChangedArgs args)
        {
            OnPropertyChanged("IsScanning");
            OnPropertyChanged("StatusMessage");
            OnPropertyChanged("CanActivate");
            OnPropertyChanged("CanDeactivate");
            OnPropertyChanged("CanSearch");
            OnPropertyChanged("CanTurnOnBluetooth");
        }

        void Bluetooth_OnProbeDiscovered(object sender, KnownProbeEventArgs args)
        {
            lock (this.ProbesLockHandle)
            {
                var probe = args.Probe;
                // A probe is added and announced only when its Id is new; rediscovering a known
                // probe changes nothing.
                if (!this.Probes.ContainsKey(probe.Id))
                {
                    this.Probes.Add(probe.Id, probe);

                    OnPropertyChanged("ProbesList");
                    OnPropertyChanged("StatusMessage");
                }
            }
        }

        void Bluetooth_OnProbeStatusChanged(object service, ProbeNotificationArgs<ProbeState> args)
        {
            // Only notifications are raised; ProbesList and the flags are recomputed from current
            // data when the view reads them.
            OnPropertyChanged("ProbesList");
            OnPropertyChanged("CanActivate");
            OnPropertyChanged("CanDeactivate");
            OnPropertyChanged("StatusMessage");
        }

        void Bluetooth_OnActivatedProbesChanged(object sender, EventArgs args)
        {
            Refresh();
        }

        #endregion

        #region Refreshing

		public void Refresh()
		{
            CanAssignProbeColors = Settings.GetBool("UseProbeColors", false);

            // With the flag on, a ProbeColors setting of "x,y" gives ["x","y"]. If that setting is
            // missing, the ?. leaves ProbeColors null, and Activate's Any check treats null as no
            // colours.
            ProbeColors = CanAssignProbeColors ? Settings.GetString("ProbeColors")?.Split(',').ToList() : new List<string>();

            lock (this.ProbesLockHandle)
            {
                // Probes with a blank Key are queried before the clear. Each probe the service
                // reports as activated is then added, followed by the query's results. The
                // ContainsKey checks keep the first entry for an Id, so an activated probe wins
                // over an older available one.
                var availableProbes = Probes.Values.Where(x => String.IsNullOrWhiteSpace(x.Key));
                this.Probes.Clear();

                foreach (var probe in _bluetoothService.ActivatedProbes)
                {
                    if (!this.Probes.ContainsKey(probe.Id))
                    {
                        this.Probes.Add(probe.Id, probe);
                    }
                }

                foreach (var probe in availableProbes)
                {
                    if (!this.Probes.ContainsKey(probe.Id))
                    {
                        this.Probes.Add(probe.Id, probe);
                    }
                }
            }

            OnPropertyChanged("ProbesList");
            OnPropertyChanged("StatusMessage");
            OnPropertyChanged("CanTurnOnBluetooth");
            OnPropertyChanged("CanSearch");
        }
        #endregion
        async private Task Activate()
        {
            if (!CanActivate)
            {
                return;
            }

            // LE probes are refused when the device reports Android below version 5.0.
            if (SelectedProbe.IsLe && _deviceInfoService.Platform == "Android" && _deviceInfoService.OsVersion < Version.Parse("5.0"))
            {
                await _dialogService.DisplayAlertAsync(AppResources.UnsupportedProbe, null, AppResources.OkButtonLabel);
                return;
            }

            // Kept in a local so that the steps after the awaited prompts all act on the same
            // probe.
            var probe = SelectedProbe;

            // The colour path clears Alias and the alias path clears Color, so the probe keeps
            // only one of the two. A cancelled colour prompt still activates the probe, with a
            // null Color.
            if (CanAssignProbeColors && ProbeColors?.Any() == true)
            {
                Logger.Info($"Prompting user for color of {probe.Name}...");
                string selectedColor = await PromptForColor();

                if (selectedColor == null)
                {
                    Logger.Info($"No color selected...");
                }

                probe.Alias = null;
                probe.Color = selectedColor;
            }
            else
            {
                Logger.Info($"Prompting user for alias for {probe.Name}...");
                string selectedAlias = await PromptForAlias(probe.Name);
                probe.Alias = selectedAlias;
                probe.Color = null;
            }

            if (!String.IsNullOrWhiteSpace(probe.Alias))
            {
                Logger.Info($"Alias for {probe.Name} set to {probe.Alias}.");
            }
            else
            {
                Logger.Info($"Alias for {probe.Name} was left blank. Will default to probe name.");
            }

            if (!String.IsNullOrWhiteSpace(probe.Color))
            {
                Logger.Info($"Color for {probe.Name} set to {ColorsHelper.GetColorNameForHex(probe.Color)}.");
            }

            _bluetoothService.Activate(probe);

            SelectedProbe = null;

            OnPropertyChanged("CanActivate");
            OnPropertyChanged("CanDeactivate");
        }

        async private Task Deactivate()
        {
            if (!CanDeactivate)
            {
                return;
            }

            var probe = SelectedProbe;

            // Only LE probes are deactivated through the service. For any other probe, the user is
            // offered the OS settings to unpair it, and nothing is deactivated here.
            if (probe.IsLe)
            {
                _bluetoothService.Deactivate(probe);

                SelectedProbe = null;

                OnPropertyChanged("CanActivate");
                OnPropertyChanged("CanDeactivate");
            }
            else
            {
                SelectedProbe = null;

                var response = await _dialogService.DisplayConfirmAsync(AppResources.UnpairProbeFromOS, null, AppResources.Settings, AppResources.CancelButton);
                if (response)
                {
                    _bluetoothService.OpenSettings();
                }
            }
        }

        /// <summary>
        /// Repeats the prompt until the user enters an alias that no known probe, active or not,
        /// already uses, or leaves it blank. The comparison trims both sides and is case-sensitive:
        /// with an existing alias "Tank", entering " Tank " shows the in-use alert and prompts
        /// again. Returns the trimmed alias, or null or blank when none is given.
        /// </summary>
        async private Task<string> PromptForAlias(string probeName)
        {
            bool dup = true;
            string alias = String.Empty;
            while (dup)
            {
                alias = await _dialogService.DisplayPromptAsync(AppResources.AliasPrompt, null, AppResources.OkButtonLabel, AppResources.CancelButton, probeName);

                if (String.IsNullOrWhiteSpace(alias))
                {
                    break;
                }

                dup = Probes.Values.Any(x => x.Alias?.Trim() == alias.Trim());

                if (dup)
                {
                    await _dialogService.DisplayAlertAsync(string.Format(AppResources.AliasAlreadyInUse, alias), null, AppResources.OkButtonLabel);
                }
            }

            return alias?.Trim();
        }

        async private Task<string> PromptForColor()
        {
            // Used colours are the Color values of probes with a non-null Key. A ProbeColors entry
            // is hidden when GetColorNameForHex of that entry equals one of them. Both queries are
            // deferred and are evaluated when the picker enumerates them.
            var usedColors = Probes.Values.Where(x => x.Key != null).Select(x => x.Color);
            var availableColors = ProbeColors.Where(x => !usedColors.Contains(ColorsHelper.GetColorNameForHex(x)));

            var color = String.Empty;
            bool dup = true;
            while (dup)
            {
                color = await _dialogService.DisplayColorPickerAsync(AppResources.ColorPrompt, availableColors, AppResources.CancelButton);

                if (String.IsNullOrWhiteSpace(color))
                {
                    break;
                }

                // A picked colour is also checked, after trimming, against the Color of every
                // known probe; on a match the user is alerted and asked again.
                dup = Probes.Values.Any(x => x.Color?.Trim() == color.Trim());

                if (dup)
                {
                    await _dialogService.DisplayAlertAsync(string.Format(AppResources.ColorAlreadyInUse, color), null, AppResources.OkButtonLabel);
                }
            }

            return color?.Trim();
        }
    }
}
