/*
 * Keeps the app's activated Bluetooth probes in step with what the Android OS has paired, using
 * the system BluetoothManager resolved once in the constructor. AddPairedProbes extends the base
 * discovery by walking the adapter's bonded devices and building a configuration from each device
 * name. For socket-style configurations it builds a ProbeSocket through CreateProbe, then
 * activates, registers and announces it; GATT-configured devices are only logged.
 * DeactivateUnpairedProbes does the reverse check, dropping activated non-LE probes whose address
 * is no longer among the bonded devices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Bluetooth;
using Android.OS;
using Android.Runtime;
using AlnoVio.Core;
using AlnoVio.Core.Configurations.Bluetooth;
using AlnoVio.Core.Helpers;
using AlnoVio.Core.Models;
using AlnoVio.Core.Services;
using AlnoVio.Cross.Droid.Models;
using AlnoVio.Logging;
using Xamarin.Essentials;

namespace AlnoVio.Cross.Droid.Services
{
    public class AndroidBluetoothService : BluetoothService
    {
        // Variables

        private readonly BluetoothManager _manager;

        #region constructor

        public AndroidBluetoothService(ISettingsService settingsService, ILogger logger) : base(settingsService, logger)
        {
            // GetSystemService returns a plain Java object, so JavaCast is needed to reach the
            // BluetoothManager API; every later bonded-device lookup goes through this manager's
            // Adapter.
            _manager = Android.App.Application.Context.GetSystemService(global::Android.Content.Context.BluetoothService).JavaCast<BluetoothManager>();
        }
        #endregion

        #region basic on/off
        public override bool Enable()
        {
            // Returns true as soon as the request is made, without checking the resulting adapter
            // state.
            Plugin.BluetoothLE.CrossBleAdapter.Current.SetAdapterState(true);
            return true;
        }

        #endregion

        #region system events

        /// <summary>
        /// Deactivates the activated non-LE probes that are no longer paired with the OS.
        /// </summary>
        public void DeactivateUnpairedProbes()
        {
            // A missing setting counts as false, so nothing is checked until KnownProbesUpdated
            // has been stored as true.
            var activatedProbesUpdated = SettingsService.GetBool("KnownProbesUpdated", false);
            if (!activatedProbesUpdated)
            {
                return;
            }

            // LE probes are left alone here, because only classic probes are matched against the
            // OS bond list.
            var probes = ActivatedProbes.Where(x => !x.IsLe);
            if (!probes.Any())
            {
                return;
            }

            var pairedDevices = _manager.Adapter.BondedDevices;
            // probes is a lazy query over ActivatedProbes, so the targets are collected first;
            // deactivating inside the first loop could alter the sequence being enumerated.
            var probesToDeactivate = new List<KnownProbe>();
            foreach (var probe in probes)
            {
                // Matching is by address string, so a probe is kept when any bonded device has
                // exactly the same address.
                var paired = pairedDevices.Any(x => x.Address == probe.Address);
                if (!paired)
                {
                    probesToDeactivate.Add(probe);
                }
            }

            foreach (var notActive in probesToDeactivate)
            {
                Logger.Info($"Activated probe {notActive.Name} is no longer paired with the OS. Deactivating...");
                Deactivate(notActive);
            }
        }


        #endregion

        #region activation and registration methods

        protected override void AddPairedProbes()
        {
            // Base probes are added first, then the classic (non-LE) bonded devices below.
            base.AddPairedProbes();

            Logger.Info("Adding non-LE paired probes...");

            var pairedDevices = _manager.Adapter.BondedDevices;
            foreach (var device in pairedDevices)
            {
                // The configuration type chosen from the device name decides how the device is
                // treated: GATT types are only logged, socket types become probes, and anything
                // else is skipped.
                var config = CreateConfiguration(device.Name, enableLogging: false);
                if (config is IProbeConfigurationGatt)
                {
                    Logger.Info($"LE probe ({device.Name}) is paired to the OS.");
                }
                else if (config is IProbeConfigurationSocket)
                {
                    // The same Guid derived from the address is used for both the registered
                    // device and its KnownProbe entry.
                    var probeId = device.DeviceIdFromAddress();
                    var probe = CreateProbe(probeId, device.Address, device.Name, device);
                    if (probe != null)
                    {
                        var activationProbe = new KnownProbe(probeId, device.Name, address: device.Address, isLe: false);
                        Activate(activationProbe);
                        Register(probe);
                        Logger.Info($"Added activated probe {probe.Name}.");
                        DispatchProbeDiscovered(activationProbe);
                    }
                }
            }
        }

        private IDevice CreateProbe(Guid id, string address, string name, BluetoothDevice nativeDevice)
        {
            // Uses the native device passed in, or looks one up by address when null; a failed
            // lookup yields no probe.
            nativeDevice ??= _manager.Adapter.GetRemoteDevice(address);
            if (nativeDevice == null)
            {
                return null;
            }

            IDevice probe = null;
            var config = CreateConfiguration(name, false);
            // Only socket configurations produce a device; any other configuration leaves probe
            // null.
            if (config != null && config is IProbeConfigurationSocket)
            {
                probe = new ProbeSocket(this, id, address, name, nativeDevice, config as IProbeConfigurationSocket, Logger);
            }

            if (probe != null)
            {
                // A device bonded to the OS counts as Activated even if its id was never
                // activated; otherwise it is Available unless IsActivated(id) is true.
                var probeState = probe.IsPaired || IsActivated(id) ? ProbeState.Activated : ProbeState.Available;
                probe.SetStatus(probeState);
            }

            return probe;
        }

        #endregion
    }
}
