/*
 * Configures a GATT probe built on standard Bluetooth services, whose characteristic ids all sit
 * on the Bluetooth base UUID. ServiceIdentifiers drives discovery, PropertyTypeFor maps each known
 * characteristic through P250Property to the shared PropertyType, and the base NotificationFor
 * turns temperature and battery properties into change notifications. TranslateTemperature decodes
 * the binary measurement and TranslateBatteryLevel decodes the battery byte. The button decoder
 * reports no press for any data.
 */
using System;
using System.Collections.Generic;
using AlnoVio.Core.Models;
using AlnoVio.Logging;

namespace AlnoVio.Core.Configurations.Bluetooth
{
    /// <summary>
    /// Probe configuration for the PocketTherm 250: the standard Bluetooth Health Thermometer,
    /// Battery and Device Information services (the members of P250Property).
    /// </summary>
    internal sealed class PocketTherm250 : ProbeConfigurationGatt
    {
        private static string[] ProbeTypes = new string[] { "PocketTherm", "P250" };

        private static IList<Guid> serviceIdentifiers = new List<Guid>()
        {
            Guid.Parse("00001800-0000-1000-8000-00805f9b34fb"),
            Guid.Parse("00001801-0000-1000-8000-00805f9b34fb"),
            Guid.Parse("00001809-0000-1000-8000-00805f9b34fb"),
            Guid.Parse("0000180a-0000-1000-8000-00805f9b34fb"),
            Guid.Parse("0000180f-0000-1000-8000-00805f9b34fb")
        };

        /// <summary>
        /// Ids missing from this table, and SoftwareRevision and SystemID even though they are
        /// listed, come out of PropertyTypeFor as Unknown.
        /// </summary>
        private static IDictionary<Guid, P250Property> characteristics = new Dictionary<Guid, P250Property>()
        {
            {  Guid.Parse("00002a1c-0000-1000-8000-00805f9b34fb"), P250Property.TemperatureMeasurement },
            {  Guid.Parse("00002a1e-0000-1000-8000-00805f9b34fb"), P250Property.IntermediateTemperature },
            {  Guid.Parse("00002a19-0000-1000-8000-00805f9b34fb"), P250Property.BatteryLevel },
            {  Guid.Parse("00002a29-0000-1000-8000-00805f9b34fb"), P250Property.ManufacturerName },
            {  Guid.Parse("00002a24-0000-1000-8000-00805f9b34fb"), P250Property.ModelNumber },
            {  Guid.Parse("00002a25-0000-1000-8000-00805f9b34fb"), P250Property.SerialNumber },
            {  Guid.Parse("00002a27-0000-1000-8000-00805f9b34fb"), P250Property.HardwareRevision },
            {  Guid.Parse("00002a26-0000-1000-8000-00805f9b34fb"), P250Property.FirmwareRevision },
            {  Guid.Parse("00002a28-0000-1000-8000-00805f9b34fb"), P250Property.SoftwareRevision },
            {  Guid.Parse("00002a23-0000-1000-8000-00805f9b34fb"), P250Property.SystemID },
        };

        /// <summary>
        /// The match is a case-sensitive substring test: "PocketTherm 250" and "P250-1234" match
        /// through different keys, but "pockettherm" does not.
        /// </summary>
        public static bool Matches(string name)
        {
            foreach (var key in ProbeTypes)
            {
                if (name.Contains(key))
                {
                    Logger.Info("Probe Configuration found for " + key);
                    return true;
                }
            }
            return false;
        }

        public override IList<Guid> ServiceIdentifiers => serviceIdentifiers;

        // No instrument settings on this probe.
        public override Guid InstrumentSettingsServiceId => Guid.Empty;

        public override Guid InstrumentSettingsCharacteristicId => Guid.Empty;

        public override byte[] DefaultInstrumentSettings => new byte[0];

        public override bool ShouldCompareToDefaultInstrumentSettings()
        {
            return false;
        }

        public override PropertyType PropertyTypeFor(Guid id)
        {
            if (!characteristics.ContainsKey(id))
            {
                return PropertyType.Unknown;
            }
            // Both the stored measurement and the intermediate reading map to Temperature, so
            // either one raises TemperatureChanged through the base NotificationFor.
            switch (characteristics[id])
            {
                case P250Property.TemperatureMeasurement:
                case P250Property.IntermediateTemperature:
                    return PropertyType.Temperature;
                case P250Property.BatteryLevel:
                    return PropertyType.BatteryLevel;
                case P250Property.ManufacturerName:
                    return PropertyType.Manufacturer;
                case P250Property.ModelNumber:
                    return PropertyType.ModelNumber;
                case P250Property.SerialNumber:
                    return PropertyType.SerialNumber;
                case P250Property.HardwareRevision:
                    return PropertyType.HardwareVersion;
                case P250Property.FirmwareRevision:
                    return PropertyType.FirmwareVersion;
            }
            return PropertyType.Unknown;
        }

        public override ushort TranslateBatteryLevel(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return 0;
            }
            // The battery level is one percentage byte, passed through as is; any later bytes are
            // ignored.
            return data[0];
        }

        /// <summary>
        /// Health Thermometer measurement: a flags byte (bit 0 set for Fahrenheit), then a 32-bit
        /// IEEE-11073 FLOAT, a 24-bit signed mantissa (little-endian) and an 8-bit signed exponent.
        /// </summary>
        public override Temperature TranslateTemperature(byte[] data)
        {
            // Five bytes cover the flags byte and the four-byte FLOAT; any bytes after them are
            // not read.
            if (data == null || data.Length < 5)
            {
                return null;
            }
            TemperatureUnit unit = (data[0] & 0x01) == 0 ? TemperatureUnit.Celsius : TemperatureUnit.Fahrenheit;
            // Shifting left and then arithmetically right by 8 sign-extends the 24-bit mantissa:
            // bytes FF FF FF give 0xFFFFFF00 and then -1, while 6E 01 00 give 366.
            int mantissa = (data[1] | (data[2] << 8) | (data[3] << 16)) << 8 >> 8;
            int exponent = (sbyte)data[4];
            // For example, mantissa 366 with exponent byte 0xFF (-1) and flags 0x00 gives 36.6 °C,
            // which is then converted to the preferred unit.
            return new Temperature(mantissa * Math.Pow(10, exponent), unit).As(Temperature.PreferredUnit);
        }

        public override bool TranslateDidPressButton(byte[] data, PropertyType lastPropertyType)
        {
            // Any data reads as no press.
            return false;
        }

        public override string TranslateInstrumentSettings(byte[] data)
        {
            // Gives hyphen-separated hex such as "0A-1B"; empty data gives an empty string.
            return BitConverter.ToString(data);
        }
    }
}
