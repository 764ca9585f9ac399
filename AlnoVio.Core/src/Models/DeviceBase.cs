/*
 * Keeps the shared state of one probe connection and leaves connecting, starting and writing to
 * subclasses. Identity (Id, Name, Address) is read live from the configuration, so replacing
 * Configuration changes it at once. Readings arrive through the On* methods, which store the value
 * first and then forward it to Delegate, so a delegate reading this probe during the callback sees
 * the new value. Status changes go through SetStatus, which reports the state being replaced. A
 * null Delegate or Logger makes the reports and logging no-ops while values are still stored.
 */
using System;
using System.Collections.Generic;
using AlnoVio.Core.Configurations.Bluetooth;
using AlnoVio.Logging;

namespace AlnoVio.Core.Models
{
    /// <summary>
    /// Shared state of a probe connection (GATT or socket): identity from the configuration, the latest
    /// readings, and the status and reading changes it reports to the probe event delegate.
    /// </summary>
    public abstract class DeviceBase<T> : IDevice, IConfigurationDelegate where T : IProbeConfiguration
    {
        /// <summary>
        /// Every connection starts as Unknown, so the first SetStatus reports Unknown as the
        /// previous state.
        /// </summary>
        private ProbeState _status = ProbeState.Unknown;

        protected DeviceBase(IProbeEventDelegate service, T config)
        {
            Delegate = service;
            Configuration = config;
        }

        public T Configuration { get; set; }

        public ILogger Logger { get; set; }

        public IProbeEventDelegate Delegate { get; }

        /// <summary>
        /// Empty when constructed; the class never fills it itself.
        /// </summary>
        public IDictionary<PropertyType, ICharacteristic> PropertyMap { get; } = new Dictionary<PropertyType, ICharacteristic>();

        /// <summary>
        /// A shared lock object for callers; SetStatus itself takes no lock.
        /// </summary>
        public object StatusLockHandle { get; } = new object();

        /// <summary>
        /// Without a configuration the probe has Guid.Empty as its Id and null Name and Address.
        /// </summary>
        public Guid Id => Configuration?.Id ?? Guid.Empty;

        public string Name => Configuration?.Name;

        public string Address => Configuration?.Address;

        public string Description => ToString();

        public string Alias { get; set; }

        public string Color { get; set; }

        /// <summary>
        /// An empty or whitespace-only Color counts as no colour.
        /// </summary>
        public bool HasColorAssigned => !String.IsNullOrWhiteSpace(Color);

        public bool IsGattDevice => Configuration is IProbeConfigurationGatt;

        public virtual bool IsPaired => false;

        public ProbeState Status
        {
            get { return _status; }
            set { SetStatus(value); }
        }

        public int? SignalStrength { get; set; }

        public double? BatteryLevel { get; set; }

        public Temperature Temperature { get; set; }

        public Temperature MaxTemperature { get; set; }

        /// <summary>
        /// When the probe last reported anything.
        /// </summary>
        public DateTime? LastActivity { get; private set; }

        public abstract bool Connect(object manager = null);

        public abstract bool Disconnect(object manager = null);

        public abstract bool Start();

        public abstract void Stop();

        public abstract void ExecuteOnMainThread(Action action);

        public abstract void Dispose();

        public abstract void EnsureConnected();

        public abstract bool IsDishTempWriting();

        public abstract void WriteToCharacteristic(byte[] command);

        /// <summary>
        /// Every call is reported with the state it replaces; callers skip repeats themselves.
        /// </summary>
        public void SetStatus(ProbeState status, string connectionTimerTag = "")
        {
            // The old state is captured before the overwrite, so the delegate gets it while Status
            // already returns the new one.
            ProbeState previousState = _status;
            _status = status;
            Delegate?.Probe_StatusChanged(this, previousState, connectionTimerTag);
        }

        public void Touch()
        {
            // Local time, not UTC.
            LastActivity = DateTime.Now;
        }

        /// <summary>
        /// Reports the last known level again, and logs it.
        /// </summary>
        public void CheckBatteryLevel()
        {
            // A probe that has never reported a level reports nothing here.
            if (BatteryLevel.HasValue)
            {
                OnBatteryLevelChanged(BatteryLevel.Value, true);
            }
        }

        public string AliasOrName()
        {
            if (String.IsNullOrWhiteSpace(Alias))
                return Name;
            return Alias;
        }

        public void OnSignalStrengthChanged(int rssi)
        {
            SignalStrength = rssi;
            Delegate?.Probe_RssiChanged(this, rssi);
        }

        public void OnBatteryLevelChanged(double level, bool forceLog = false)
        {
            // Logs only a changed level, for example 80 after 85, unless forced; the delegate is
            // notified on every call, repeats included.
            if (forceLog || BatteryLevel != level)
            {
                Logger?.Info($"{this} battery level: {level}%");
            }
            BatteryLevel = level;
            Delegate?.Probe_BatteryLevel(this, level);
        }

        public void OnFirmwareChanged(string firmware)
        {
            // Without a configuration the firmware version is not kept anywhere.
            if (Configuration != null)
            {
                Configuration.FirmwareVersion = firmware;
            }
        }

        public void OnTemperatureChanged(Temperature temperature)
        {
            Temperature = temperature;
            Delegate?.Probe_TemperatureChanged(this, temperature);
        }

        public void OnButtonPressed()
        {
            // Passes the last stored temperature, which is null if the probe has not reported one
            // yet.
            Delegate?.Probe_ButtonPressed(this, Temperature);
        }

        /// <summary>
        /// "Alias (Name)" when an alias is set, else the name, as KnownProbe shows it.
        /// </summary>
        public override string ToString()
        {
            if (String.IsNullOrWhiteSpace(Alias))
                return Name;
            return $"{Alias} ({Name})";
        }
    }
}
