// Stand-in for the Plugin.BluetoothLE package (not served here): a simulated Bluetooth LE peripheral with
// GATT characteristics. What a read or a notification returns is the bytes the peripheral's owner puts in
// (see SimulatedProbes); what the app writes is kept and reported.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace Plugin.BluetoothLE
{
    public class SimulatedPeripheral : IDevice
    {
        private readonly object _lock = new object();
        private readonly List<SimulatedCharacteristic> _characteristics = new List<SimulatedCharacteristic>();
        private readonly Subject<IDevice> _connected = new Subject<IDevice>();
        private readonly Subject<IDevice> _disconnected = new Subject<IDevice>();
        private readonly BehaviorSubject<ConnectionStatus> _status = new BehaviorSubject<ConnectionStatus>(ConnectionStatus.Disconnected);
        private readonly Subject<IGattCharacteristic> _discovered = new Subject<IGattCharacteristic>();
        private readonly Subject<int> _mtu = new Subject<int>();

        public SimulatedPeripheral(string name, Guid uuid, PairingStatus pairingStatus = PairingStatus.NotPaired)
        {
            Name = name;
            Uuid = uuid;
            PairingStatus = pairingStatus;
        }

        public Guid Uuid { get; }

        public string Name { get; }

        public PairingStatus PairingStatus { get; set; }

        public int Rssi { get; set; } = -60;

        public int Mtu { get; private set; } = 20;

        /// <summary>How long a connection takes to come up (the app sets its own state after Connect returns).</summary>
        public TimeSpan ConnectDelay { get; set; } = TimeSpan.FromMilliseconds(100);

        public ConnectionStatus Status => _status.Value;

        public IReadOnlyList<SimulatedCharacteristic> Characteristics
        {
            get { lock (_lock) { return _characteristics.ToList(); } }
        }

        internal SimulatedAdapter Adapter { get; set; }

        public SimulatedCharacteristic AddCharacteristic(Guid serviceUuid, Guid uuid, bool canRead, bool canNotify, bool canWriteWithoutResponse, byte[] value = null)
        {
            SimulatedCharacteristic characteristic = new SimulatedCharacteristic(this, serviceUuid, uuid, canRead, canNotify, canWriteWithoutResponse) { Value = value ?? new byte[0] };
            lock (_lock)
            {
                _characteristics.Add(characteristic);
            }
            return characteristic;
        }

        public SimulatedCharacteristic Characteristic(Guid uuid) => Characteristics.FirstOrDefault(c => c.Uuid == uuid);

        public bool IsConnected() => Status == ConnectionStatus.Connected;

        /// <summary>Like an auto-connect request: completes once the peripheral is in range.</summary>
        public void Connect()
        {
            if (Status == ConnectionStatus.Connected || Status == ConnectionStatus.Connecting)
            {
                return;
            }
            _status.OnNext(ConnectionStatus.Connecting);
            Task.Delay(ConnectDelay).ContinueWith(t => OnInRange());
        }

        public void CancelConnection()
        {
            ConnectionStatus previous = Status;
            if (previous == ConnectionStatus.Disconnected)
            {
                return;
            }
            Drop();
        }

        internal void OnInRange()
        {
            lock (_lock)
            {
                if (Status != ConnectionStatus.Connecting || Adapter == null || !Adapter.IsInRange(this))
                {
                    return;
                }
                _status.OnNext(ConnectionStatus.Connected);
            }
            _connected.OnNext(this);
            foreach (SimulatedCharacteristic characteristic in Characteristics)
            {
                _discovered.OnNext(characteristic);
            }
        }

        internal void OnOutOfRange()
        {
            if (Status == ConnectionStatus.Connected)
            {
                // The link is lost; as with auto-connect, it comes back when the peripheral does.
                Drop();
                _status.OnNext(ConnectionStatus.Connecting);
            }
        }

        private void Drop()
        {
            foreach (SimulatedCharacteristic characteristic in Characteristics)
            {
                characteristic.OnDisconnected();
            }
            _status.OnNext(ConnectionStatus.Disconnected);
            _disconnected.OnNext(this);
        }

        public IObservable<IDevice> WhenConnected() => _connected.AsObservable();

        public IObservable<IDevice> WhenDisconnected() => _disconnected.AsObservable();

        public IObservable<ConnectionStatus> WhenStatusChanged() => _status.DistinctUntilChanged();

        public IObservable<IGattCharacteristic> WhenAnyCharacteristicDiscovered()
        {
            return Observable.Create<IGattCharacteristic>(observer =>
            {
                IDisposable subscription = _discovered.Subscribe(observer);
                if (IsConnected())
                {
                    foreach (SimulatedCharacteristic characteristic in Characteristics)
                    {
                        observer.OnNext(characteristic);
                    }
                }
                return subscription;
            });
        }

        public IObservable<IGattCharacteristic> GetCharacteristicsForService(Guid serviceUuid)
        {
            return Observable.Defer(() => IsConnected()
                ? Characteristics.Where(c => c.ServiceUuid == serviceUuid).Cast<IGattCharacteristic>().ToObservable()
                : Observable.Throw<IGattCharacteristic>(new BleException(Name + " is not connected.")));
        }

        public IObservable<CharacteristicGattResult> ReadCharacteristic(Guid serviceUuid, Guid characteristicUuid)
        {
            return Observable.Defer(() =>
            {
                SimulatedCharacteristic characteristic = Characteristics.FirstOrDefault(c => c.ServiceUuid == serviceUuid && c.Uuid == characteristicUuid);
                return characteristic == null
                    ? Observable.Throw<CharacteristicGattResult>(new BleException($"{Name} has no characteristic {characteristicUuid} in service {serviceUuid}."))
                    : characteristic.Read();
            });
        }

        public IObservable<int> WhenReadRssiContinuously(TimeSpan? frequency = null)
        {
            // The value is the Rssi property the owner sets, not a reading from a radio. Ticks
            // while disconnected are dropped, so nothing is emitted.
            return Observable.Interval(frequency ?? TimeSpan.FromSeconds(3)).Where(_ => IsConnected()).Select(_ => Rssi);
        }

        public IObservable<int> WhenMtuChanged() => _mtu.AsObservable();

        /// <summary>
        /// Grants any requested size at once, with no negotiation and no cap, unlike a real link,
        /// where the peripheral may agree to a smaller value.
        /// </summary>
        public IObservable<int> RequestMtu(int size)
        {
            return Observable.Defer(() =>
            {
                Mtu = size;
                _mtu.OnNext(size);
                return Observable.Return(size);
            });
        }

        public IGattReliableWriteTransaction BeginReliableWriteTransaction() => new SimulatedWriteTransaction();

        public override string ToString() => Name;

        private class SimulatedWriteTransaction : IGattReliableWriteTransaction
        {
            private readonly List<KeyValuePair<IGattCharacteristic, byte[]>> _writes = new List<KeyValuePair<IGattCharacteristic, byte[]>>();

            public IObservable<CharacteristicGattResult> Write(IGattCharacteristic characteristic, byte[] value)
            {
                return Observable.Defer(() =>
                {
                    _writes.Add(new KeyValuePair<IGattCharacteristic, byte[]>(characteristic, value));
                    return Observable.Return(new CharacteristicGattResult(characteristic, value));
                });
            }

            /// <summary>
            /// Queued writes reach each SimulatedCharacteristic only here, in order. Neither Write
            /// nor Commit checks the connection or the write permission, which the package's
            /// transaction would need.
            /// </summary>
            public IObservable<Unit> Commit()
            {
                return Observable.Defer(() =>
                {
                    foreach (KeyValuePair<IGattCharacteristic, byte[]> write in _writes)
                    {
                        if (write.Key is SimulatedCharacteristic characteristic)
                        {
                            characteristic.Receive(write.Value);
                        }
                    }
                    _writes.Clear();
                    return Observable.Return(Unit.Default);
                });
            }

            public void Dispose()
            {
                _writes.Clear();
            }
        }
    }

    public class SimulatedCharacteristic : IGattCharacteristic
    {
        private readonly object _lock = new object();
        private readonly SimulatedPeripheral _peripheral;
        private readonly bool _canRead;
        private readonly bool _canNotify;
        private readonly bool _canWriteWithoutResponse;
        private readonly Subject<CharacteristicGattResult> _notifications = new Subject<CharacteristicGattResult>();

        internal SimulatedCharacteristic(SimulatedPeripheral peripheral, Guid serviceUuid, Guid uuid, bool canRead, bool canNotify, bool canWriteWithoutResponse)
        {
            _peripheral = peripheral;
            ServiceUuid = serviceUuid;
            Uuid = uuid;
            _canRead = canRead;
            _canNotify = canNotify;
            _canWriteWithoutResponse = canWriteWithoutResponse;
        }

        public Guid Uuid { get; }

        public Guid ServiceUuid { get; }

        public bool IsNotifying { get; private set; }

        /// <summary>What a read returns; the peripheral's owner sets it.</summary>
        public byte[] Value { get; set; }

        /// <summary>Raised with the bytes the app writes to this characteristic.</summary>
        public event Action<byte[]> Written;

        public bool CanRead() => _canRead;

        public bool CanNotify() => _canNotify;

        public bool CanWriteWithoutResponse() => _canWriteWithoutResponse;

        /// <summary>The peripheral sends a value: it becomes the read value and goes to the app if it subscribed.</summary>
        public void Notify(byte[] data)
        {
            lock (_lock)
            {
                Value = data;
                if (IsNotifying && _peripheral.IsConnected())
                {
                    _notifications.OnNext(new CharacteristicGattResult(this, data));
                }
            }
        }

        internal void Receive(byte[] data)
        {
            Value = data;
            Written?.Invoke(data);
        }

        internal void OnDisconnected()
        {
            IsNotifying = false;
        }

        public IObservable<CharacteristicGattResult> Read()
        {
            return Observable.Defer(() =>
            {
                if (!_canRead)
                {
                    return Observable.Throw<CharacteristicGattResult>(new BleException($"Characteristic {Uuid} cannot be read."));
                }
                if (!_peripheral.IsConnected())
                {
                    return Observable.Throw<CharacteristicGattResult>(new BleException(_peripheral.Name + " is not connected."));
                }
                return Observable.Return(new CharacteristicGattResult(this, Value));
            });
        }

        public IObservable<CharacteristicGattResult> ReadInterval(TimeSpan timeSpan)
        {
            return Observable.Interval(timeSpan).SelectMany(_ => Read());
        }

        /// <summary>
        /// Checks the write permission but not the connection, unlike Read. A write to a
        /// disconnected peripheral still reaches Receive here, where the package fails.
        /// </summary>
        public IObservable<CharacteristicGattResult> WriteWithoutResponse(byte[] value)
        {
            return Observable.Defer(() =>
            {
                if (!_canWriteWithoutResponse)
                {
                    return Observable.Throw<CharacteristicGattResult>(new BleException($"Characteristic {Uuid} cannot be written without response."));
                }
                Receive(value);
                return Observable.Return(new CharacteristicGattResult(this, value));
            });
        }

        /// <summary>
        /// Only sets IsNotifying. No descriptor is written and the connection is not checked,
        /// unlike the package.
        /// </summary>
        public IObservable<bool> EnableNotifications(bool useIndicationsIfAvailable = false)
        {
            return Observable.Defer(() =>
            {
                if (!_canNotify)
                {
                    return Observable.Throw<bool>(new BleException($"Characteristic {Uuid} cannot notify."));
                }
                IsNotifying = true;
                return Observable.Return(true);
            });
        }

        public IObservable<CharacteristicGattResult> WhenNotificationReceived() => _notifications.AsObservable();

        public IObservable<CharacteristicGattResult> RegisterAndNotify(bool useIndicationsIfAvailable = false)
        {
            return EnableNotifications(useIndicationsIfAvailable)
                .SelectMany(_ => _notifications)
                .Finally(() => IsNotifying = false);
        }
    }
}
