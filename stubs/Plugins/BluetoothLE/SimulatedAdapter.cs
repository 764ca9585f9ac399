// Stand-in for the Plugin.BluetoothLE package (not served here): the adapter behind CrossBleAdapter.Current.
// Its peripherals are simulated ones that the device program (or a test) adds and removes; a scan sees the
// ones present while the adapter is powered on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Plugin.BluetoothLE
{
    public class SimulatedAdapter : IAdapter
    {
        private readonly object _lock = new object();
        private readonly List<SimulatedPeripheral> _peripherals = new List<SimulatedPeripheral>();
        private readonly BehaviorSubject<AdapterStatus> _status = new BehaviorSubject<AdapterStatus>(AdapterStatus.PoweredOn);
        private readonly Subject<SimulatedPeripheral> _added = new Subject<SimulatedPeripheral>();
        private int _scanners;

        public AdapterStatus Status => _status.Value;

        public bool IsScanning => _scanners > 0;

        public IReadOnlyList<SimulatedPeripheral> Peripherals
        {
            get { lock (_lock) { return _peripherals.ToList(); } }
        }

        /// <summary>Puts a peripheral in range; a pending connection to it completes now.</summary>
        public void AddPeripheral(SimulatedPeripheral peripheral)
        {
            lock (_lock)
            {
                _peripherals.RemoveAll(p => p.Uuid == peripheral.Uuid);
                _peripherals.Add(peripheral);
            }
            peripheral.Adapter = this;
            _added.OnNext(peripheral);
            peripheral.OnInRange();
        }

        /// <summary>Takes a peripheral out of range; a connection to it drops.</summary>
        public void RemovePeripheral(SimulatedPeripheral peripheral)
        {
            lock (_lock)
            {
                _peripherals.Remove(peripheral);
            }
            peripheral.OnOutOfRange();
        }

        public SimulatedPeripheral Find(Guid uuid)
        {
            lock (_lock)
            {
                return _peripherals.FirstOrDefault(p => p.Uuid == uuid);
            }
        }

        internal bool IsInRange(SimulatedPeripheral peripheral)
        {
            lock (_lock)
            {
                return Status == AdapterStatus.PoweredOn && _peripherals.Contains(peripheral);
            }
        }

        public IObservable<AdapterStatus> WhenStatusChanged() => _status.AsObservable();

        // There is no system settings screen on this machine.
        public bool CanOpenSettings() => false;

        /// <summary>
        /// Does nothing in this stub. In the package, this opens the system Bluetooth settings on
        /// platforms where CanOpenSettings is true.
        /// </summary>
        public void OpenSettings()
        {
        }

        /// <summary>
        /// Only flips the simulated status and tells each peripheral that it is in or out of range.
        /// No radio is switched, unlike the package.
        /// </summary>
        public void SetAdapterState(bool enable)
        {
            AdapterStatus status = enable ? AdapterStatus.PoweredOn : AdapterStatus.PoweredOff;
            if (status == Status)
            {
                return;
            }
            _status.OnNext(status);
            foreach (SimulatedPeripheral peripheral in Peripherals)
            {
                if (enable)
                {
                    peripheral.OnInRange();
                }
                else
                {
                    peripheral.OnOutOfRange();
                }
            }
        }

        public IObservable<IDevice> GetKnownDevice(Guid deviceId)
        {
            return Observable.Defer(() => Observable.Return<IDevice>(Find(deviceId)));
        }

        public IObservable<IDevice> ScanUntilDeviceFound(Guid deviceId)
        {
            return Scan().Where(r => r.Device.Uuid == deviceId).Select(r => r.Device).Take(1);
        }

        public IObservable<IScanResult> Scan()
        {
            return Observable.Create<IScanResult>(observer =>
            {
                if (Status != AdapterStatus.PoweredOn)
                {
                    observer.OnError(new BleException("Bluetooth adapter is not powered on (" + Status + ")."));
                    return () => { };
                }
                lock (_lock)
                {
                    _scanners++;
                }
                IDisposable subscription = _added.Subscribe(p => observer.OnNext(new ScanResult(p)));
                foreach (SimulatedPeripheral peripheral in Peripherals)
                {
                    observer.OnNext(new ScanResult(peripheral));
                }
                return () =>
                {
                    subscription.Dispose();
                    lock (_lock)
                    {
                        _scanners--;
                    }
                };
            });
        }

        public IObservable<IEnumerable<IDevice>> GetPairedDevices()
        {
            return Observable.Defer(() => Observable.Return<IEnumerable<IDevice>>(
                Peripherals.Where(p => p.PairingStatus == PairingStatus.Paired).Cast<IDevice>().ToList()));
        }

        private class ScanResult : IScanResult
        {
            public ScanResult(SimulatedPeripheral peripheral)
            {
                Device = peripheral;
                Rssi = peripheral.Rssi;
            }

            public IDevice Device { get; }
            public int Rssi { get; }
        }
    }
}
