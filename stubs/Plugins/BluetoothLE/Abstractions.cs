// Stand-in for the Plugin.BluetoothLE package (not served here): the types and members AlnoVio.Core calls,
// backed by SimulatedAdapter, whose peripherals the device program (or a test) adds.
using System;
using System.Collections.Generic;
using System.Reactive;

namespace Plugin.BluetoothLE
{
    public enum AdapterStatus
    {
        Unknown,
        Resetting,
        Unsupported,
        Unauthorized,
        PoweredOff,
        PoweredOn
    }

    public enum PairingStatus
    {
        Unavailable,
        Paired,
        NotPaired
    }

    public enum ConnectionStatus
    {
        Disconnected,
        Disconnecting,
        Connected,
        Connecting
    }

    public interface IAdapter
    {
        AdapterStatus Status { get; }
        bool IsScanning { get; }
        IObservable<AdapterStatus> WhenStatusChanged();
        bool CanOpenSettings();
        void OpenSettings();
        void SetAdapterState(bool enable);
        IObservable<IDevice> GetKnownDevice(Guid deviceId);
        IObservable<IDevice> ScanUntilDeviceFound(Guid deviceId);
        IObservable<IScanResult> Scan();
        IObservable<IEnumerable<IDevice>> GetPairedDevices();
    }

    public interface IScanResult
    {
        IDevice Device { get; }
        int Rssi { get; }
    }

    public interface IDevice
    {
        Guid Uuid { get; }
        string Name { get; }
        PairingStatus PairingStatus { get; }
        void Connect();
        void CancelConnection();
        bool IsConnected();
        IObservable<IDevice> WhenConnected();
        IObservable<IDevice> WhenDisconnected();
        IObservable<ConnectionStatus> WhenStatusChanged();
        IObservable<IGattCharacteristic> WhenAnyCharacteristicDiscovered();
        IObservable<IGattCharacteristic> GetCharacteristicsForService(Guid serviceUuid);
        IObservable<CharacteristicGattResult> ReadCharacteristic(Guid serviceUuid, Guid characteristicUuid);
        IObservable<int> WhenReadRssiContinuously(TimeSpan? frequency = null);
        IObservable<int> WhenMtuChanged();
        IObservable<int> RequestMtu(int size);
        IGattReliableWriteTransaction BeginReliableWriteTransaction();
    }

    public interface IGattCharacteristic
    {
        Guid Uuid { get; }
        Guid ServiceUuid { get; }
        bool IsNotifying { get; }
        bool CanRead();
        bool CanNotify();
        bool CanWriteWithoutResponse();
        IObservable<CharacteristicGattResult> Read();
        IObservable<CharacteristicGattResult> ReadInterval(TimeSpan timeSpan);
        IObservable<CharacteristicGattResult> WriteWithoutResponse(byte[] value);
        IObservable<bool> EnableNotifications(bool useIndicationsIfAvailable = false);
        IObservable<CharacteristicGattResult> WhenNotificationReceived();
        IObservable<CharacteristicGattResult> RegisterAndNotify(bool useIndicationsIfAvailable = false);
    }

    public interface IGattReliableWriteTransaction : IDisposable
    {
        IObservable<CharacteristicGattResult> Write(IGattCharacteristic characteristic, byte[] value);
        IObservable<Unit> Commit();
    }

    public class CharacteristicGattResult
    {
        public CharacteristicGattResult(IGattCharacteristic characteristic, byte[] data)
        {
            Characteristic = characteristic;
            Data = data;
        }

        public IGattCharacteristic Characteristic { get; }
        public byte[] Data { get; }
    }

    public class BleException : Exception
    {
        public BleException(string message) : base(message) { }
    }

    public class GattReliableWriteTransactionException : Exception
    {
        public GattReliableWriteTransactionException(string message) : base(message) { }
    }

    public static class CrossBleAdapter
    {
        /// <summary>The simulated adapter behind Current; the device program adds peripherals to it.</summary>
        public static SimulatedAdapter Simulated { get; } = new SimulatedAdapter();

        /// <summary>
        /// Current always returns the one SimulatedAdapter, so every caller shares its peripherals
        /// and power state. The package returns the platform's own Bluetooth adapter here.
        /// </summary>
        public static IAdapter Current => Simulated;
    }
}
