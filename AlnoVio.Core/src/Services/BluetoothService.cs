/*
 * Manages Bluetooth LE thermometer probes: it tracks the adapter's power state, lists paired
 * devices and scan results, keeps activated probes in up to ten settings slots, and relays probe
 * callbacks as events. Scan and paired-device results both pass through OnScanResult, which
 * filters them by name-matched configurations and raises OnProbeDiscovered. Activate and
 * Deactivate write the settings slots and clear the cached ActivatedProbes list so it reloads.
 * SetSelectedProbe builds and registers a ProbeGatt device in the shared _probes dictionary. The
 * probes then call back into the IProbeEventDelegate methods, where status transitions decide when
 * a probe is connected or started.
 */
namespace AlnoVio.Core.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reactive.Linq;
    using System.Threading.Tasks;

    using Configurations.Bluetooth;
    using Events;
    using Models;

    using Plugin.BluetoothLE;
    using Logging;

    using IDevice = Models.IDevice;

    public class BluetoothService : IBluetoothService, IDisposable, IProbeEventDelegate
    {
        protected readonly ILogger Logger;

        protected readonly ISettingsService SettingsService;

        /// <summary>
        /// Registered device objects keyed by probe Id; Register, IsRegistered and Stop read or
        /// write it under _probesLockHandle.
        /// </summary>
        private readonly IDictionary<Guid, IDevice> _probes;

        private IDisposable _timer;

        /// <summary>
        /// Subscription to the live LE scan; StopScanning and Dispose end it.
        /// </summary>
        private IDisposable _scanner;

        /// <summary>
        /// Subscription for the latest paired-device query; each AddPairedProbes call replaces this
        /// reference, and Dispose ends it.
        /// </summary>
        private IDisposable _pairedScanner;

        /// <summary>
        /// Devices already handled during the current scan, so repeated advertisements are
        /// processed once; StartScanning replaces it and StopScanning clears it.
        /// </summary>
        private IList<Plugin.BluetoothLE.IDevice> _scanResults;

        /// <summary>
        /// Cache behind ActivatedProbes; null means the next read rebuilds it from settings, so
        /// every method that writes a probe slot sets it back to null.
        /// </summary>
        private IList<KnownProbe> _knownProbes;

        /// <summary>
        /// Set by the first Start call so later calls return before subscribing again.
        /// </summary>
        private bool _isStarted;

        public event BluetoothStatusChanged OnStatusChanged;

        public event ProbeDiscovered OnProbeDiscovered;

        public event ProbeNotification<ProbeState> OnProbeStatusChanged;

        public event ProbeNotification<Temperature> OnProbeButtonPressed;

        public event ProbeNotification<Temperature> OnProbeTemperatureChanged;

        public event ActivatedProbesChanged OnActivatedProbesChanged;

        public event ProbeNotification<Temperature> OnProbeMaxTemperatureChanged;

        public IDevice SelectedProbe { get; set; }

        public bool _isCaptureActive { get; private set; }

        /// <summary>
        /// True only when an adapter exists and reports PoweredOn; the status updates use it to
        /// choose between Idle and Off.
        /// </summary>
        public bool IsAvailable
        {
            get
            {
                IAdapter adapter = CrossBleAdapter.Current;
                return (adapter != null) && (adapter.Status == AdapterStatus.PoweredOn);
            }
        }

        public BluetoothServiceStatus Status { get; protected set; }

        /// <summary>
        /// Built lazily by reading slots KnownProbe.KeyFor(0) to KeyFor(9) and skipping null or
        /// empty ones, so gaps are allowed; with only slots 0 and 3 filled the list holds two
        /// probes in slot order.
        /// </summary>
        public IList<KnownProbe> ActivatedProbes
        {
            get
            {
                if (_knownProbes == null)
                {
                    List<KnownProbe> result = new List<KnownProbe>();
                    for (int i = 0; i < 10; i++)
                    {
                        string key = KnownProbe.KeyFor(i);
                        string json = SettingsService.GetString(key);
                        if (!string.IsNullOrEmpty(json))
                        {
                            KnownProbe probe = new KnownProbe(key, json);
                            result.Add(probe);
                        }
                    }

                    _knownProbes = result;
                }

                return _knownProbes;
            }
        }

        private readonly object _probesLockHandle = new object();

        /// <summary>
        /// Starts true; PauseProbeNotifications and ResumeProbeNotifications are the only setters.
        /// </summary>
        public bool IsProbeNotificationTranslationEnabled { get; private set; } = true;

        /// <summary>
        /// The adapter status subscription made here maps every adapter change to Idle or Off
        /// through SetStatus, so status follows the radio even before Start.
        /// </summary>
        public BluetoothService(ISettingsService settingsService, ILogger logger)
        {
            SettingsService = settingsService;
            Logger = logger;
            _probes = new Dictionary<Guid, IDevice>();
            _scanResults = new List<Plugin.BluetoothLE.IDevice>();

            // subscribe to be notified when adapter status changes happen (on/off)
            CrossBleAdapter.Current.WhenStatusChanged().Subscribe((AdapterStatus status) =>
            {
                Logger.Info($"Bluetooth adapter status changed to {status}.");
                SetStatus(IsAvailable ? BluetoothServiceStatus.Idle : BluetoothServiceStatus.Off);
            });
        }

        /// <summary>
        /// The args are built before Status is overwritten, so handlers receive both the old and
        /// the new value; swapping these lines would report the new status twice.
        /// </summary>
        private void SetStatus(BluetoothServiceStatus status)
        {
            Logger.Info($"Bluetooth status changed {Status} => {status}");
            BluetoothStatusChangedArgs args = new BluetoothStatusChangedArgs(this, Status, status);
            Status = status;
            OnStatusChanged?.Invoke(this, args);
        }

        /// <summary>
        /// One-time rewrite of stored probes, guarded by the "KnownProbesUpdated" setting so later
        /// calls return at once.
        /// </summary>
        public void UpdateKnownProbesData()
        {
            bool probesUpdated = SettingsService.GetBool("KnownProbesUpdated", false);
            if (probesUpdated)
            {
                return;
            }

            foreach (KnownProbe knownProbe in ActivatedProbes)
            {
                // IsLe becomes true only when the stored name maps to a GATT configuration; a name
                // with no match yields null and so false.
                IProbeConfiguration probeConfiguration = CreateConfiguration(knownProbe.Name, false);
                knownProbe.IsLe = probeConfiguration is IProbeConfigurationGatt;
                SettingsService.AddOrUpdate(knownProbe.Key, knownProbe.Serialize());
            }

            // Clearing the cache makes the next ActivatedProbes read return the rewritten entries
            // rather than the objects loaded before.
            _knownProbes = null;
            SettingsService.AddOrUpdate("KnownProbesUpdated", true);
        }

        public void OpenSettings()
        {
            if (CrossBleAdapter.Current.CanOpenSettings())
            {
                CrossBleAdapter.Current.OpenSettings();
            }
        }

        /// <summary>
        /// The base class cannot turn the adapter on and reports false; derived classes can
        /// override it.
        /// </summary>
        public virtual bool Enable()
        {
            return false;
        }

        public virtual void Start()
        {
            // Logged before the started check, so repeated calls still appear in the log even
            // though they do nothing.
            Logger.Info($"Bluetooth service starting...");

            if (_isStarted)
            {
                return;
            }

            _isStarted = true;

            Logger.Info($"Currently activated probes ({ActivatedProbes.Count}):");
            foreach (KnownProbe activatedProbe in ActivatedProbes)
            {
                Logger.Info($"  {activatedProbe.Name}");
            }

            UpdateKnownProbesData();

            // Adds a second status handler: when the adapter powers on and nothing is activated, a
            // 30 second scan starts.
            CrossBleAdapter.Current.WhenStatusChanged().Subscribe(OnAdapterStatusChanged);
            AddPairedProbes();
        }

        /// <summary>
        /// Disposes the timer, ends any scan (which also raises a status change), then stops the
        /// selected probe and every registered probe; registered objects stay in _probes.
        /// </summary>
        public void Stop()
        {
            if (_timer != null)
            {
                _timer.Dispose();
                _timer = null;
            }

            StopScanning();
            SelectedProbe?.Stop();

            lock (_probesLockHandle)
            {
                foreach (IDevice probe in _probes.Values)
                {
                    probe.Stop();
                }
            }

            _isCaptureActive = false;
        }

        /// <summary>
        /// Reading ActivatedProbes may reload the list from settings if the cache was cleared.
        /// </summary>
        public bool IsActivated(Guid id)
        {
            return ActivatedProbes.Any(p => p.Id == id);
        }

        /// <summary>
        /// A null argument clears the selection. An activated LE probe that is not registered yet
        /// is first looked up as a known device, or scanned for for up to 20 seconds, then built by
        /// CreateProbe and registered; only after that does the lookup below pick it from _probes.
        /// </summary>
        public async Task SetSelectedProbe(KnownProbe knownProbe)
        {
            if (knownProbe == null)
            {
                SelectedProbe = null;
                Logger.Info("Set selected probe to nothing.");
                return;
            }
            else if (!_probes.ContainsKey(knownProbe.Id) && knownProbe.IsLe)
            {
                // Probes are not always registered when the bluetooth service is started or woken up, so ensure the
                // activated probe gets registered before attempting to set it.
                try
                {
                    Logger.Info($"{knownProbe} has not been added yet. Getting it, adding it, and setting it as the selected probe...");

                    Logger.Info($"Getting activated probe {knownProbe}...");
                    Plugin.BluetoothLE.IDevice device = await CrossBleAdapter.Current.GetKnownDevice(knownProbe.Id);
                    // A device without a name is treated as not found, because CreateConfiguration
                    // needs the name to pick a configuration.
                    if (string.IsNullOrWhiteSpace(device?.Name))
                    {
                        Logger.Warn($"Unable to find probe {knownProbe.Name}. Scanning for it (will timeout in 20 seconds)...");
                        try
                        {
                            // Timeout makes the awaited sequence throw when no matching device
                            // appears within 20 seconds; the catch below clears the selection.
                            device = await CrossBleAdapter.Current.ScanUntilDeviceFound(knownProbe.Id).Timeout(TimeSpan.FromSeconds(20));
                            Logger.Info($"Found {knownProbe.Name} probe.");
                        }
                        catch (Exception ex)
                        {
                            Logger.Error($"Unable to find probe {knownProbe.Name} with ID {knownProbe.Id} after scanning for 20 seconds. {ex.Message}");
                            SelectedProbe = null;
                            return;
                        }
                    }

                    if (device == null)
                    {
                        Logger.Error($"Unable to find probe {knownProbe.Name} with ID {knownProbe.Id}.");
                        SelectedProbe = null;
                        return;
                    }

                    // Returns null when the device name matches no GATT configuration, which ends
                    // here with the selection cleared.
                    IDevice probe = CreateProbe(device, knownProbe.Alias, knownProbe.Color, true);
                    if (probe != null)
                    {
                        Register(probe);
                        Logger.Info($"Added activated probe {knownProbe}.");
                    }
                    else
                    {
                        Logger.Error($"Unable to create and add probe {knownProbe.Name} with ID {knownProbe.Id}.");
                        SelectedProbe = null;
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error($"Failed to add activated probe {knownProbe} with ID {knownProbe.Id}: {ex.Message}");
                }
            }

            try
            {
                // First throws when no entry has this Id, for example for a probe that is not LE
                // and was never registered; the catch leaves SelectedProbe as it was.
                SelectedProbe = _probes.First(x => x.Key == knownProbe.Id).Value;
                Logger.Info($"Set selected probe to {knownProbe}.");
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to set selected probe to {knownProbe} with ID {knownProbe.Id}: {ex.Message}");
                if (_probes?.Any() == true)
                {
                    Logger.Error($"  Registered probes: {_probes.Count}");
                    foreach (KeyValuePair<Guid, IDevice> kvp in _probes)
                    {
                        Logger.Error($"    - {kvp.Value.Name} ({kvp.Key})");
                    }
                }
                else
                {
                    Logger.Error("  Registered probes collection is null or empty.");
                }
            }
        }

        public void PauseProbeNotifications()
        {
            IsProbeNotificationTranslationEnabled = false;
        }

        public void ResumeProbeNotifications()
        {
            IsProbeNotificationTranslationEnabled = true;
        }

        /// <summary>
        /// Returns false for an Id that is already activated; otherwise stores the serialized probe
        /// in the first free slot, drops the cache and raises OnActivatedProbesChanged.
        /// </summary>
        public bool Activate(KnownProbe probe)
        {
            if (IsActivated(probe.Id))
            {
                return false;
            }

            string key = NextProbeKey();
            string data = probe.Serialize();
            SettingsService.AddOrUpdate(key, data);
            _knownProbes = null;

            Logger.Info("Activated probe " + probe + ".");
            OnActivatedProbesChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }

        /// <summary>
        /// Removes the stored slot and, when a device object is registered for the same Id, removes
        /// and disposes it; returns false when the Id is not activated or its entry has no key.
        /// </summary>
        public bool Deactivate(KnownProbe probe)
        {
            if (!IsActivated(probe.Id))
            {
                return false;
            }

            KnownProbe knownProbe = ActivatedProbes.FirstOrDefault(p => p.Id == probe.Id);
            if (knownProbe.Key == null)
            {
                return false;
            }

            if (_probes?.ContainsKey(probe.Id) == true)
            {
                IDevice activeProbe = _probes[probe.Id];
                _probes?.Remove(probe.Id);
                activeProbe?.Dispose();
            }

            SettingsService.Remove(knownProbe.Key);
            _knownProbes = null;

            Logger.Info("Deactivated " + probe + ".");
            OnActivatedProbesChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }

        /// <summary>
        /// Only GATT configurations produce a device; any other match, or no match, returns null.
        /// </summary>
        private IDevice CreateProbe(Plugin.BluetoothLE.IDevice device, string alias = null, string color = null, bool enableLogging = false)
        {
            if (enableLogging)
            {
                Logger.Info($"Attempting to create probe from bluetooth device...");
            }

            IDevice probe = null;
            IProbeConfiguration configuration = CreateConfiguration(device.Name, enableLogging);

            // Only handle GATT devices
            if (configuration is IProbeConfigurationGatt gattConfiguration)
            {
                Logger.Info($"Creating new ProbeGatt object with {configuration.GetType().Name} configuration...");
                probe = new ProbeGatt(this, device, configuration as IProbeConfigurationGatt, Logger);
            }

            if (probe != null)
            {
                // Activated probes start in Disconnected, the state the selection connects from.
                // Others start in Disabled, so only activated probes reach the Connecting to
                // Connected transition in Probe_StatusChanged that starts them.
                ProbeState state = IsActivated(device.Uuid) ? ProbeState.Disconnected : ProbeState.Disabled;
                // The initial state is set before Alias and Color are assigned.
                probe.SetStatus(state);
                probe.Alias = alias;
                probe.Color = color;

                Logger.Info($"Created probe.");
            }

            return probe;
        }

        private bool Connect(IDevice probe)
        {
            return probe.Connect();
        }

        private bool Disconnect(IDevice probe)
        {
            return probe.Disconnect();
        }

        /// <summary>
        /// Paired devices are queried first, even when the guard below then skips the scan. The
        /// timeout is in milliseconds; the default 30000 stops the scan after 30 seconds through
        /// StopScanning on a continuation task.
        /// </summary>
        public void StartScanning(int timeout = 30000)
        {
            AddPairedProbes();

            Logger.Info("Scanning for LE probes...");
            // No scan starts while the adapter is off or when a scan is already running, either by
            // this service's status or by the adapter itself.
            if (!IsAvailable || Status == BluetoothServiceStatus.Scanning || CrossBleAdapter.Current?.IsScanning == true)
            {
                return;
            }

            SetStatus(BluetoothServiceStatus.Scanning);

            try
            {
                // A fresh list restarts duplicate filtering for this scan.
                _scanResults = new List<Plugin.BluetoothLE.IDevice>();

                _scanner = CrossBleAdapter.Current.Scan().Subscribe((IScanResult result) =>
                {
                    OnScanResult(result.Device);
                }, (Exception ex) =>
                {
                    // Errors in the scan stream are only logged; the status stays Scanning until
                    // the delayed StopScanning runs.
                    Logger.Error("Error during bluetooth LE scan: " + ex.Message);
                });

                Task.Delay(timeout).ContinueWith(t =>
                {
                    StopScanning();
                });
            }
            catch (Exception ex)
            {
                Logger.Error("Error starting new bluetooth LE scan: " + ex.Message);
            }

        }

        /// <summary>
        /// Also runs when no scan is active and still raises OnStatusChanged, setting Idle or Off
        /// from the adapter state.
        /// </summary>
        public void StopScanning()
        {
            Logger.Info("Stopped scanning for LE probes.");
            _scanner?.Dispose();
            _scanResults?.Clear();
            BluetoothServiceStatus status = IsAvailable ? BluetoothServiceStatus.Idle : BluetoothServiceStatus.Off;
            SetStatus(status);
            Logger.Info("StopScanning is complete");
        }

        /// <summary>
        /// Shared by live scans and the paired-device query. Activated probes and devices already
        /// seen are ignored; other devices are recorded so repeats are skipped.
        /// </summary>
        private void OnScanResult(Plugin.BluetoothLE.IDevice device)
        {
            if (device == null)
            {
                return;
            }

            if (ActivatedProbes.Any(x => x.Id == device.Uuid))
            {
                return;
            }

            if (_scanResults.Any(x => x.Uuid == device.Uuid))
            {
                return;
            }

            try
            {
                // Only names that map to a configuration are reported as discovered; unmatched
                // devices are still added below so they are not checked again.
                if (CreateConfiguration(device.Name) != null)
                {
                    string message = $"Discovered probe {device.Name}.";
                    if (device.PairingStatus == PairingStatus.Paired)
                    {
                        message += " Paired to OS.";
                    }

                    Logger.Info(message);

                    KnownProbe probe = new KnownProbe(device.Uuid, device.Name, string.Empty, true);
                    OnProbeDiscovered?.Invoke(this, new KnownProbeEventArgs(probe));
                }

                _scanResults.Add(device);
            }
            catch (Exception ex)
            {
                // When this catch runs the device is not added to _scanResults, so a later result
                // for it is tried again.
                Logger.Error($"Error occurred with {device.Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the first of the ten slot keys whose stored value is null; with slots 0 and 1
        /// taken it returns KeyFor(2), and with all ten taken it returns an empty string.
        /// </summary>
        private string NextProbeKey()
        {
            string result = string.Empty;
            for (int i = 0; i < 10; i++)
            {
                string key = KnownProbe.KeyFor(i);
                string json = SettingsService.GetString(key);
                if (json == null)
                {
                    result = key;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Ends the scan and paired-device subscriptions only; registered probes are neither
        /// stopped nor disposed here.
        /// </summary>
        public void Dispose()
        {
            _scanner?.Dispose();
            _scanner = null;

            _pairedScanner?.Dispose();
            _pairedScanner = null;
        }

        private void OnAdapterStatusChanged(AdapterStatus status)
        {
            if (status == AdapterStatus.PoweredOn && !ActivatedProbes.Any())
            {
                // If adapter is turned on but there are no activated probes, start scanning for new probes
                StartScanning(30000);
            }
        }

        /// <summary>
        /// Raises OnProbeStatusChanged before acting, so handlers see the transition before the
        /// probe is started or connected. Disconnected from Disabled connects a probe that is not
        /// GATT; Connected from Connecting or from Disconnected starts the probe and checks its
        /// battery; Disconnected from Connected disconnects a probe that is not GATT. Any other
        /// transition is only reported.
        /// </summary>
        public void Probe_StatusChanged(IDevice probe, ProbeState previousState, string connectionTimerTag = "")
        {
            string msg = $"Bluetooth Probe status changed {probe.ToString()} - {previousState} => {probe.Status}";
            if (!string.IsNullOrWhiteSpace(connectionTimerTag))
            {
                msg += $" (timer tag: {connectionTimerTag})";
            }

            Logger.Info(msg);

            // The args carry previousState; the new state is read from probe.Status.
            ProbeNotificationArgs<ProbeState> args = new ProbeNotificationArgs<ProbeState>(probe, NotificationType.StatusChanged, previousState);
            OnProbeStatusChanged?.Invoke(this, args);

            if ((probe.Status == ProbeState.Disconnected) && (previousState == ProbeState.Disabled))
            {
                if (!probe.IsGattDevice)
                {
                    Connect(probe);
                }
            }
            else if ((probe.Status == ProbeState.Connected) && (previousState == ProbeState.Connecting))
            {
                probe.Start();
                probe.CheckBatteryLevel();
            }
            else if ((probe.Status == ProbeState.Connected) && (previousState == ProbeState.Disconnected))
            {
                probe.Start();
                probe.CheckBatteryLevel();
            }
            else if ((probe.Status == ProbeState.Disconnected) && (previousState == ProbeState.Connected))
            {
                if (!probe.IsGattDevice)
                {
                    Disconnect(probe);
                }
            }
        }

        /// <summary>
        /// Forwards the reading unchanged as a TemperatureChanged notification.
        /// </summary>
        public void Probe_TemperatureChanged(IDevice probe, Temperature temperature)
        {
            ProbeNotificationArgs<Temperature> args = new ProbeNotificationArgs<Temperature>(probe, NotificationType.TemperatureChanged, temperature);
            OnProbeTemperatureChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Forwards the captured maximum as a MaxTemperatureCaptured notification.
        /// </summary>
        public void Probe_MaxTemperatureChanged(IDevice probe, Temperature temperature)
        {
            ProbeNotificationArgs<Temperature> args = new ProbeNotificationArgs<Temperature>(probe, NotificationType.MaxTemperatureCaptured, temperature);
            OnProbeMaxTemperatureChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Logged as well as forwarded, unlike temperature readings.
        /// </summary>
        public void Probe_ButtonPressed(IDevice probe, Temperature temperature)
        {
            Logger.Info($"Bluetooth Probe button pressed {probe.ToString()} - Temp: {temperature}");
            ProbeNotificationArgs<Temperature> args = new ProbeNotificationArgs<Temperature>(probe, NotificationType.ButtonPressed, temperature);
            OnProbeButtonPressed?.Invoke(this, args);
        }

        /// <summary>
        /// The RSSI value itself is not forwarded; the callback only marks the probe as recently
        /// heard from through Touch.
        /// </summary>
        public void Probe_RssiChanged(IDevice probe, int rssi)
        {
            probe.Touch();
        }

        /// <summary>
        /// The battery percentage is not forwarded; only Touch is called.
        /// </summary>
        public void Probe_BatteryLevel(IDevice probe, double percent)
        {
            probe.Touch();
        }

        /// <summary>
        /// Picks the first registered GATT probe in Connected; when none exists FirstOrDefault
        /// yields a default pair whose Value is null, and the null check skips the reset. The cast
        /// holds for probes created by CreateProbe, which builds only ProbeGatt objects.
        /// </summary>
        public void WakeUp()
        {
            Logger.Info("Attempting to reset connection for first LE probe registered to wakeup the bluetooth service...");
            IDevice probe = _probes.FirstOrDefault(x => x.Value.IsGattDevice && x.Value.Status == ProbeState.Connected).Value;
            ((ProbeGatt)probe)?.ResetConnection();
        }

        /// <summary>
        /// Called from Start and StartScanning; paired devices go through OnScanResult, so they get
        /// the same filtering and discovery events as scan results.
        /// </summary>
        protected virtual void AddPairedProbes()
        {
            Logger.Info("Adding LE paired probes...");
            _pairedScanner = CrossBleAdapter.Current.GetPairedDevices().Subscribe((IEnumerable<Plugin.BluetoothLE.IDevice> devices) =>
            {
                foreach (Plugin.BluetoothLE.IDevice device in devices)
                {
                    OnScanResult(device);
                }
            }, (Exception ex) =>
            {
                Logger.Error("Error adding bluetooth LE paired probes: " + ex.Message);
            });
        }

        protected bool IsRegistered(Guid id)
        {
            lock (_probesLockHandle)
            {
                return _probes.ContainsKey(id);
            }
        }

        /// <summary>
        /// Returns null for a null or empty name. Patterns are tested in a fixed order and the
        /// first match wins, so ThermaPenIRBlue is checked before ThermaPenBlue; reordering these
        /// checks changes which configuration a name gets when it matches more than one.
        /// </summary>
        protected IProbeConfiguration CreateConfiguration(string deviceName, bool enableLogging = false)
        {
            if(enableLogging)
            {
                Logger.Info($"Attempting to create probe configuration for bluetooth device named {deviceName}...");
            }

            if (string.IsNullOrEmpty(deviceName))
            {
                return null;
            }

            if (DishTempBlue.MatchesDishTemp(deviceName))
            {
                return new DishTempBlue();
            }

            if (ThermaPenIRBlue.Matches(deviceName))
            {
                return new ThermaPenIRBlue();
            }

            if (ThermaPenBlue.Matches(deviceName))
            {
                return new ThermaPenBlue();
            }

            if (BlueTherm.Matches(deviceName))
            {
                return new BlueTherm();
            }

            if (Blue2.Matches(deviceName))
            {
                return new Blue2();
            }

            if (PocketTherm250.Matches(deviceName))
            {
                return new PocketTherm250();
            }

            if(enableLogging)
            {
                Logger.Info($"No configuration match found for {deviceName}.");
            }
            return null;
        }

        /// <summary>
        /// Adds only when the Id is absent; a duplicate returns false and the object already
        /// registered is kept.
        /// </summary>
        protected bool Register(IDevice probe)
        {
            lock (_probesLockHandle)
            {
                if (_probes.ContainsKey(probe.Id))
                {
                    return false;
                }

                _probes.Add(probe.Id, probe);
                return true;
            }
        }

        /// <summary>
        /// Lets derived classes raise OnProbeDiscovered, which only this class can invoke directly.
        /// </summary>
        protected void DispatchProbeDiscovered(KnownProbe probe)
        {
            OnProbeDiscovered?.Invoke(this, new KnownProbeEventArgs(probe));
        }
    }
}
