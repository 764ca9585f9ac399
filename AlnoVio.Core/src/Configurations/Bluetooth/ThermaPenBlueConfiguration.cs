/*
 * Configures one GATT probe model. `ThermaPenIRBlue.Matches` selects it from the advertised device
 * name. The class then lists the GATT services to discover and maps each characteristic UUID to a
 * `ThermaPenIRBlueProperty`, which the IR extension class turns into a `PropertyType`. The
 * Translate methods decode incoming characteristic bytes: the first byte is the battery level, a
 * 4-byte float is the temperature, and a 16-bit code signals a button press. Instrument-settings
 * identifiers and an 8-byte default settings block are exposed through `ProbeConfigurationGatt`
 * overrides. The extension class at the top serves the separate `ThermaPenBlueProperty` enum.
 */
using System;
using System.Collections.Generic;
using System.Text;
using AlnoVio.Core.Models;
using AlnoVio.Logging;

namespace AlnoVio.Core.Configurations.Bluetooth
{
    /// <summary>
    /// Extends `ThermaPenBlueProperty`, not the IR enum that `ThermaPenIRBlue` stores. Overload
    /// resolution picks this class only for `ThermaPenBlueProperty` values.
    /// </summary>
    public static class ThermaPenBluePropertyExtension
    {
        /// <summary>
        /// Only battery, the sensor 1 reading and the first command channel raise notifications.
        /// Every other member, including `Sensor2Reading`, yields `NotificationType.Unknown`.
        /// </summary>
        public static NotificationType ToNotificationType(this ThermaPenBlueProperty property)
        {
            switch (property)
            {
                case ThermaPenBlueProperty.BatteryLevel:
                    return NotificationType.BatteryLevelChanged;
                case ThermaPenBlueProperty.Sensor1Reading:
                    return NotificationType.TemperatureChanged;
                case ThermaPenBlueProperty.CommandsNotifications1:
                    return NotificationType.ButtonPressed;
            }

            return NotificationType.Unknown;
        }

        public static PropertyType ToPropertyType(this ThermaPenBlueProperty property)
        {
            switch (property)
            {
                case ThermaPenBlueProperty.DeviceName:
                    return PropertyType.DeviceName;
                case ThermaPenBlueProperty.BatteryLevel:
                    return PropertyType.BatteryLevel;
                case ThermaPenBlueProperty.ManufacturerName:
                    return PropertyType.Manufacturer;
                case ThermaPenBlueProperty.FirmwareRevision:
                    return PropertyType.FirmwareVersion;
                case ThermaPenBlueProperty.HardwareRevision:
                    return PropertyType.HardwareVersion;
                case ThermaPenBlueProperty.ModelNumber:
                    return PropertyType.ModelNumber;
                case ThermaPenBlueProperty.SerialNumber:
                    return PropertyType.SerialNumber;
                // The notify and reading characteristics of sensor 1 both report as `Temperature`,
                // so a caller cannot tell them apart by `PropertyType` alone.
                case ThermaPenBlueProperty.Sensor1Notify:
                    return PropertyType.Temperature;
                case ThermaPenBlueProperty.Sensor1Reading:
                    return PropertyType.Temperature;
                // For this enum the second sensor counts as a maximum temperature. The IR mapping
                // treats the same member as `IRTemperature`.
                case ThermaPenBlueProperty.Sensor2Reading:
                    return PropertyType.MaxTemperature;
                case ThermaPenBlueProperty.CommandsNotifications1:
                    return PropertyType.ButtonPressed;
                case ThermaPenBlueProperty.InstrumentSettings:
                    return PropertyType.InstrumentSettings;
            }

            // Unnamed, settings, trim, software revision and the grouping members all fall through
            // to `Unknown`.
            return PropertyType.Unknown;
        }
    }

    internal sealed class ThermaPenIRBlue : ProbeConfigurationGatt, IProbeConfigurationGatt
    {

        /// <summary>
        /// `Matches` checks these substrings in array order and stops at the first hit. For
        /// example, "Thermapen IR Blue 01" is reported as "Thermapen IR".
        /// </summary>
        private static String[] ProbeTypes = { "Thermapen IR", "ThermapenIR", "Thermapen IR Blue", "ThermapenIRBlue" };

        /// <summary>
        /// Four entries are standard 16-bit services expanded with the Bluetooth base UUID. The
        /// fourth entry is a vendor 128-bit service, which is also the instrument-settings service.
        /// </summary>
        private static IList<Guid> serviceIdentifiers = new List<Guid>
        {
            Guid.Parse("00001800-0000-1000-8000-00805f9b34fb"),
            Guid.Parse("00001801-0000-1000-8000-00805f9b34fb"),
            Guid.Parse("0000180a-0000-1000-8000-00805f9b34fb"),
            Guid.Parse("45544942-4c55-4554-4845-524db87ad700"),
            Guid.Parse("0000180f-0000-1000-8000-00805f9b34fb")
        };

        /// <summary>
        /// Keys are characteristic UUIDs. The 16-bit ones use the standard base UUID. The vendor
        /// ones share the vendor service's prefix, with the last byte running from 01 to 0a.
        /// `Unnamed4` has no entry, so no UUID resolves to it.
        /// </summary>
        private static IDictionary<Guid, ThermaPenIRBlueProperty> characteristics = new Dictionary<Guid, ThermaPenIRBlueProperty>
        {
            { Guid.Parse("00002a00-0000-1000-8000-00805f9b34fb"), ThermaPenIRBlueProperty.DeviceName },            
            { Guid.Parse("00002a01-0000-1000-8000-00805f9b34fb"), ThermaPenIRBlueProperty.Unnamed1 },              
            { Guid.Parse("00002a04-0000-1000-8000-00805f9b34fb"), ThermaPenIRBlueProperty.Unnamed2 },            
            { Guid.Parse("00002a05-0000-1000-8000-00805f9b34fb"), ThermaPenIRBlueProperty.Unnamed3 },            
            { Guid.Parse("00002a19-0000-1000-8000-00805f9b34fb"), ThermaPenIRBlueProperty.BatteryLevel },            
            { Guid.Parse("45544942-4c55-4554-4845-524db87ad701"), ThermaPenIRBlueProperty.Sensor1Reading },           
            { Guid.Parse("45544942-4c55-4554-4845-524db87ad702"), ThermaPenIRBlueProperty.Sensor1Notify },           
            { Guid.Parse("45544942-4c55-4554-4845-524db87ad703"), ThermaPenIRBlueProperty.Sensor2Reading },           
            { Guid.Parse("45544942-4c55-4554-4845-524db87ad704"), ThermaPenIRBlueProperty.Sensor2Notify },           
            { Guid.Parse("45544942-4c55-4554-4845-524db87ad705"), ThermaPenIRBlueProperty.CommandsNotifications1 },
            { Guid.Parse("45544942-4c55-4554-4845-524db87ad706"), ThermaPenIRBlueProperty.CommandsNotifications2 },       
            { Guid.Parse("45544942-4c55-4554-4845-524db87ad707"), ThermaPenIRBlueProperty.Sensor1Settings },        
            { Guid.Parse("45544942-4c55-4554-4845-524db87ad708"), ThermaPenIRBlueProperty.Sensor2Settings },        
            { Guid.Parse("45544942-4c55-4554-4845-524db87ad709"), ThermaPenIRBlueProperty.InstrumentSettings },        
            { Guid.Parse("45544942-4c55-4554-4845-524db87ad70a"), ThermaPenIRBlueProperty.TrimSettings },        
            { Guid.Parse("00002a24-0000-1000-8000-00805f9b34fb"), ThermaPenIRBlueProperty.ModelNumber },            
            { Guid.Parse("00002a25-0000-1000-8000-00805f9b34fb"), ThermaPenIRBlueProperty.SerialNumber },            
            { Guid.Parse("00002a26-0000-1000-8000-00805f9b34fb"), ThermaPenIRBlueProperty.FirmwareRevision },           
            { Guid.Parse("00002a27-0000-1000-8000-00805f9b34fb"), ThermaPenIRBlueProperty.HardwareRevision },           
            { Guid.Parse("00002a28-0000-1000-8000-00805f9b34fb"), ThermaPenIRBlueProperty.SoftwareRevision },            
            { Guid.Parse("00002a29-0000-1000-8000-00805f9b34fb"), ThermaPenIRBlueProperty.ManufacturerName },      
        };

        /// <summary>
        /// `DefaultInstrumentSettings` returns this same array instance every time. Writing into
        /// the returned array would change the default for every instance.
        /// </summary>
        private static readonly byte[] DefaultThermaSettings = new byte[] { 0x01, 0x01, 0x00, 0x0A, 0x00, 0x01, 0x32, 0x5F };

        /// <summary>
        /// Decides from the advertised name alone whether this configuration applies, and logs the
        /// first substring that matched.
        /// </summary>
        public static bool Matches(String name)
        {
            foreach (var probeType in ProbeTypes)
            {
                // `string.Contains` is ordinal and case-sensitive, so "thermapen ir" does not
                // match. A null name throws before any comparison.
                if (name.Contains(probeType))
                {
                    Logger.Info($"Probe Configuration found for {probeType}");
                    return true;
                }
            }
            return false;
        }

        public override IList<Guid> ServiceIdentifiers => serviceIdentifiers;

        public IDictionary<Guid, ThermaPenIRBlueProperty> Characteristics => characteristics;

        /// <summary>
        /// Parsed anew on each read. It equals the vendor service in `serviceIdentifiers`, and the
        /// characteristic id below maps to `InstrumentSettings` in `characteristics`.
        /// </summary>
        public override Guid InstrumentSettingsServiceId => Guid.Parse("45544942-4c55-4554-4845-524db87ad700");

        public override Guid InstrumentSettingsCharacteristicId => Guid.Parse("45544942-4c55-4554-4845-524db87ad709");

        public override byte[] DefaultInstrumentSettings => DefaultThermaSettings;

        public ThermaPenIRBlue() : base()
        {
        }

        /// <summary>
        /// Always true for this model, so callers are told to check the device's settings against
        /// `DefaultInstrumentSettings`.
        /// </summary>
        public override bool ShouldCompareToDefaultInstrumentSettings()
        {
            return true;
        }

        /// <summary>
        /// Looks up the UUID, then converts it with
        /// `ThermaPenIRBluePropertyExtension.ToPropertyType`. For example, `...d703` maps to
        /// `Sensor2Reading` and then to `IRTemperature`. `...d704` (`Sensor2Notify`) has a key but
        /// still returns `Unknown`.
        /// </summary>
        public override PropertyType PropertyTypeFor(Guid id)
        {
            if (!characteristics.ContainsKey(id)) return PropertyType.Unknown;
            return Characteristics[id].ToPropertyType();
        }

        public override ushort TranslateBatteryLevel(byte[] data)
        {
            // Null or empty data reads as 0. Otherwise the first byte is taken as is, range 0–255;
            // for example, `[0x4B, ...]` gives 75.
            if (data == null || data.Length == 0) return 0;
            return data[0];
        }

        public override Temperature TranslateTemperature(byte[] data)
        {
            // Only exactly 4 bytes are accepted. `BitConverter` uses the platform's byte order, so
            // on little-endian hardware `00 00 C8 41` is 25.0 °C. That value is then passed
            // through `As` with `Temperature.PreferredUnit`.
            if (data == null || data.Length != 4) return null;
            return new Temperature(BitConverter.ToSingle(data, 0), TemperatureUnit.Celsius).As(Temperature.PreferredUnit);
        }

        public override bool TranslateDidPressButton(byte[] data, PropertyType lastPropertyType) 
        {
            // A button report right after another button report is dropped without reading the
            // data, so repeated presses are not counted twice.
            if (lastPropertyType == PropertyType.ButtonPressed)
            {
                Logger.Warn("Gatt characteristic translation - Probe button pressed. Ignored - potential gallop.");
                return false;
            }

            if (data == null || data.Length < 2)
            {
                Logger.Info("Probe Data Length Insufficient");
                return false;
            }

            // Reads the first two bytes as a signed 16-bit value in platform byte order. For
            // example, `01 00` is 1 on little-endian hardware.
            var notification = BitConverter.ToInt16(data, 0);

            // Any code other than 0 or 1 is logged as a secondary-sensor notification and returns
            // false, just as 0 does.
            if (notification > 1 || notification < 0)
            {
                Logger.Info($"Probe Notification (Secondary Sensor): {notification}");
            }
            else
            {
                Logger.Info($"Probe Notification: {notification}");
            }

            return notification == 1;
        }

        public override string TranslateInstrumentSettings(byte[] data)
        {
            // Formats each byte as two hex digits joined by hyphens; for example, `{0x01, 0xAB}`
            // gives "01-AB".
            return BitConverter.ToString(data);
        }

        public override string TranslateDishTempData(byte[] data)
        {
            // Decodes with `Encoding.Default`, whose code page depends on the runtime the app is
            // running on.
            return System.Text.Encoding.Default.GetString(data);
        }
    }

}
