using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AlnoVio.Core.Events;
using AlnoVio.Core.Models;

namespace AlnoVio.Core.Services
{
    /// <summary>
    /// Raised once for each probe found during a scan.
    /// </summary>
    public delegate void ProbeDiscovered(object sender, KnownProbeEventArgs args);

    /// <summary>
    /// T is the payload type, such as ProbeState or Temperature.
    /// </summary>
    public delegate void ProbeNotification<T>(object service, ProbeNotificationArgs<T> args);

    /// <summary>
    /// Connects the app to the device's BLE adapter and to temperature probes. Start only attaches
    /// to the adapter; SetSelectedProbe is what connects to a probe.
    /// </summary>
    public interface IBluetoothService : IDisposable
    {
        /// <summary>
        ///     Application should start / stop tracking the bluetooth adapter changes
        /// </summary>
        event BluetoothStatusChanged OnStatusChanged;

        /// <summary>
        ///     Application should keep track of newly discovered probes when scanning
        /// </summary>
        event ProbeDiscovered OnProbeDiscovered;

        /// <summary>
        ///     Application should start / stop tracking the overall status of the probes
        /// </summary>
        event ProbeNotification<ProbeState> OnProbeStatusChanged;

        /// <summary>
        ///     Application should start / stop tracking the button press from the probes
        /// </summary>
        event ProbeNotification<Temperature> OnProbeButtonPressed;

        /// <summary>
        ///     Application should start / stop tracking probe temperature changes
        /// </summary>
        event ProbeNotification<Temperature> OnProbeTemperatureChanged;

        /// <summary>
        ///     Application should start / stop listening for when the activated probes are changed by the spare probe service
        /// </summary>
        event ActivatedProbesChanged OnActivatedProbesChanged;

        /// <summary>
        /// Raised with the Temperature payload when a probe reports a new maximum temperature.
        /// </summary>
        event ProbeNotification<Temperature> OnProbeMaxTemperatureChanged;

        /// <summary>
        /// Ordered list; Activate appends to the end and fails when no spot is free.
        /// </summary>
        IList<KnownProbe> ActivatedProbes { get; }
        /// <summary>
        /// The probe connected through SetSelectedProbe.
        /// </summary>
        IDevice SelectedProbe { get; }
        BluetoothServiceStatus Status { get; }

        /// <summary>
        ///     The user could have made modifications to the settings page and devices.
        /// </summary>
        void OpenSettings();

        /// <returns>True if enabled</returns>
        bool Enable();

        /// <summary>
        ///     Open a BLE connection to the adapter (Mobile device's actual hardware adapter). Does not connect to probe.
        /// </summary>
        void Start();

        /// <summary>
        ///     Disconnect the application from the BLE adapter event listeners. Does not disconnect from the probe.
        /// </summary>
        void Stop();

        /// <summary>
        ///     Disable the app from firing temperature changed, button pressed, or status changed events
        /// </summary>
        void PauseProbeNotifications();

        /// <summary>
        ///     Enable the app to fire temperature changed, button pressed, or status changed events
        /// </summary>
        void ResumeProbeNotifications();

        /// <summary>
        ///     Disconnect (if applicable) from the previous / currently connected probe, then connect to selectedProbe
        /// </summary>
        Task SetSelectedProbe(KnownProbe knownProbe);

        /// <summary>
        ///     Starts the discovery of new probes. Subscribe to OnProbeDiscovered to get new probes as they are discovered.
        /// </summary>
        /// <param name="timeout">Scan duration (ms). </param>
        void StartScanning(int timeout = 30000);

        /// <summary>
        ///     Halts discovery of new probes. This is automatically called after StartScanning()'s timeout reached.
        /// </summary>
        void StopScanning();

        /// <summary>
        ///     Checks if id property of a beacon is included in ActivatedProbes.
        /// </summary>
        /// <param name="id">Id of the beacon in the ActivationProbe list.</param>
        /// <returns>True if id is activatd </returns>
        bool IsActivated(Guid id);

        /// <summary>
        ///     Adds the probe to the end of ActivatedProbes list only if there is available spots.
        /// </summary>
        /// <param name="probe">Probe to activate.</param>
        /// <returns>True if activation was successful </returns>
        bool Activate(KnownProbe probe);

        /// <summary>
        ///     Removed the probe from the ActivatedProbe list. Re-activates the first Probe in the ExtraProbes table if
        ///     available.
        /// </summary>
        /// <param name="probe">Probe to disable.</param>
        /// <returns>True if deactivation was successful</returns>
        bool Deactivate(KnownProbe probe);

        /// <summary>
        /// Call to reconnect or restart work after the app or the adapter has been idle.
        /// </summary>
        void WakeUp();
    }
}
