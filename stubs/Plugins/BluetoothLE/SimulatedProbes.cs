// Stand-in for the Plugin.BluetoothLE package (not served here): simulated Bluetooth LE thermometers for the
// device program. Each lays out its GATT services the way the project's probe configuration expects and
// encodes what the person types the way that configuration decodes it
// (AlnoVio.Core.Configurations.Bluetooth.ThermaPenBlue: TranslateTemperature, TranslateDidPressButton,
// TranslateBatteryLevel).
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Plugin.BluetoothLE
{
    public static class SimulatedProbes
    {
        /// <summary>
        /// Puts a ThermaPen Blue style thermometer in range of CrossBleAdapter.Current. The same name gives
        /// the same device id every time, so a probe activated in an earlier run is found again.
        /// </summary>
        public static SimulatedThermaPenBlue AddThermaPenBlue(string name, double temperatureCelsius)
        {
            SimulatedThermaPenBlue probe = new SimulatedThermaPenBlue(name, DeviceIdFor(name), temperatureCelsius);
            CrossBleAdapter.Simulated.AddPeripheral(probe.Peripheral);
            return probe;
        }

        public static Guid DeviceIdFor(string name)
        {
            using (MD5 md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(name)));
            }
        }
    }

    /// <summary>
    /// Generic Access, Device Information and Battery services, and the vendor service ...d700 whose
    /// characteristic ...d701 notifies the reading (4-byte float, Celsius, platform byte order), ...d705
    /// notifies a button press (16-bit 1) and ...d709 holds the instrument settings. Like the real probe it
    /// sends its reading once a second while the app listens.
    /// </summary>
    public class SimulatedThermaPenBlue : IDisposable
    {
        public static readonly Guid GenericAccessService = Guid.Parse("00001800-0000-1000-8000-00805f9b34fb");
        public static readonly Guid DeviceInfoService = Guid.Parse("0000180a-0000-1000-8000-00805f9b34fb");
        public static readonly Guid BatteryService = Guid.Parse("0000180f-0000-1000-8000-00805f9b34fb");
        public static readonly Guid VendorService = Guid.Parse("45544942-4c55-4554-4845-524db87ad700");

        private readonly SimulatedCharacteristic _reading;
        private readonly SimulatedCharacteristic _button;
        private readonly SimulatedCharacteristic _battery;
        private readonly Timer _timer;
        private double _temperatureCelsius;

        public SimulatedThermaPenBlue(string name, Guid uuid, double temperatureCelsius, int batteryLevel = 100)
        {
            _temperatureCelsius = temperatureCelsius;
            Peripheral = new SimulatedPeripheral(name, uuid);
            Peripheral.AddCharacteristic(GenericAccessService, Guid.Parse("00002a00-0000-1000-8000-00805f9b34fb"), true, false, false, Encoding.UTF8.GetBytes(name));
            Peripheral.AddCharacteristic(DeviceInfoService, Guid.Parse("00002a24-0000-1000-8000-00805f9b34fb"), true, false, false, Encoding.UTF8.GetBytes(name));
            Peripheral.AddCharacteristic(DeviceInfoService, Guid.Parse("00002a25-0000-1000-8000-00805f9b34fb"), true, false, false, Encoding.UTF8.GetBytes(uuid.ToString("N").Substring(0, 8)));
            Peripheral.AddCharacteristic(DeviceInfoService, Guid.Parse("00002a26-0000-1000-8000-00805f9b34fb"), true, false, false, Encoding.UTF8.GetBytes("1.0"));
            _battery = Peripheral.AddCharacteristic(BatteryService, Guid.Parse("00002a19-0000-1000-8000-00805f9b34fb"), true, true, false, new[] { (byte)batteryLevel });
            _reading = Peripheral.AddCharacteristic(VendorService, Guid.Parse("45544942-4c55-4554-4845-524db87ad701"), true, true, false, Encode(temperatureCelsius));
            _button = Peripheral.AddCharacteristic(VendorService, Guid.Parse("45544942-4c55-4554-4845-524db87ad705"), false, true, false, BitConverter.GetBytes((short)0));
            Peripheral.AddCharacteristic(VendorService, Guid.Parse("45544942-4c55-4554-4845-524db87ad709"), true, false, true,
                new byte[] { 0x01, 0x01, 0x00, 0x0A, 0x00, 0x00, 0x02, 0x5F });
            _timer = new Timer(_ => _reading.Notify(Encode(_temperatureCelsius)), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }

        public SimulatedPeripheral Peripheral { get; }

        public double TemperatureCelsius => _temperatureCelsius;

        public void SetTemperature(double celsius)
        {
            _temperatureCelsius = celsius;
            _reading.Notify(Encode(celsius));
        }

        public void PressButton()
        {
            _button.Notify(BitConverter.GetBytes((short)1));
        }

        public void SetBatteryLevel(int percent)
        {
            _battery.Notify(new[] { (byte)percent });
        }

        public void Remove()
        {
            CrossBleAdapter.Simulated.RemovePeripheral(Peripheral);
        }

        public void Dispose()
        {
            _timer.Dispose();
            Remove();
        }

        private static byte[] Encode(double celsius) => BitConverter.GetBytes((float)celsius);
    }
}
