/*
 * Describes a GATT probe configuration for a family of thermometer probes that are recognised by
 * their advertised name. Static tables list the service GUIDs to discover and map characteristic
 * GUIDs to property kinds. PropertyTypeFor uses that map to classify a characteristic, and the
 * Translate methods decode its raw bytes into a battery level, a temperature, a button press or
 * settings text. The instrument-settings ids point into the same tables.
 */
using AlnoVio.Core.Models;
using AlnoVio.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoVio.Core.Configurations.Bluetooth
{
    internal sealed class ThermaPenBlue : ProbeConfigurationGatt
    {
        /// <summary>
        /// Name fragments tested by Matches; the order only decides which key gets logged when
        /// several match.
        /// </summary>
        private static string[] ProbeTypes = new string[] { "Thermapen", "ThermaQ", "RayTemp", "TempTest", "BlueTherm One",
                                                     "BlueThermOne", "TempTest Blue", "TempTestBlue", "RayTemp Blue", "RayTempBlue",
                                                     "Thermapen Blue", "ThermapenBlue", "ThermaQ Blue", "ThermaQBlue" };

        /// <summary>
        /// Case-sensitive substring test against every fragment, returning on the first hit; for
        /// example "Thermapen Blue" hits "Thermapen" first, so that key is logged. A null name
        /// throws.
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

        /// <summary>
        /// Shared by every instance through ServiceIdentifiers; the fourth entry is the same GUID
        /// that InstrumentSettingsServiceId returns.
        /// </summary>
        private static IList<Guid> serviceIdentifiers = new List<Guid>()
        {
            Guid.Parse("00001800-0000-1000-8000-00805f9b34fb"),
            Guid.Parse("00001801-0000-1000-8000-00805f9b34fb"),
            Guid.Parse("0000180a-0000-1000-8000-00805f9b34fb"),
            Guid.Parse("45544942-4c55-4554-4845-524db87ad700"),
            Guid.Parse("0000180f-0000-1000-8000-00805f9b34fb")
        };

        /// <summary>
        /// Lookup used by PropertyTypeFor; GUIDs absent here are reported as Unknown rather than
        /// throwing.
        /// </summary>
        private static IDictionary<Guid, ThermaPenBlueProperty> characteristics = new Dictionary<Guid, ThermaPenBlueProperty>()
        {
            {  Guid.Parse("00002a00-0000-1000-8000-00805f9b34fb"), ThermaPenBlueProperty.DeviceName },
            {  Guid.Parse("00002a01-0000-1000-8000-00805f9b34fb"), ThermaPenBlueProperty.Unnamed1 },
            {  Guid.Parse("00002a04-0000-1000-8000-00805f9b34fb"), ThermaPenBlueProperty.Unnamed2 },
            {  Guid.Parse("00002a05-0000-1000-8000-00805f9b34fb"), ThermaPenBlueProperty.Unnamed3 },
            {  Guid.Parse("00002a19-0000-1000-8000-00805f9b34fb"), ThermaPenBlueProperty.BatteryLevel },
            {  Guid.Parse("45544942-4c55-4554-4845-524db87ad701"), ThermaPenBlueProperty.Sensor1Reading},
            {  Guid.Parse("45544942-4c55-4554-4845-524db87ad702"), ThermaPenBlueProperty.Sensor1Notify},
            {  Guid.Parse("45544942-4c55-4554-4845-524db87ad703"), ThermaPenBlueProperty.Sensor2Reading},
            {  Guid.Parse("45544942-4c55-4554-4845-524db87ad704"), ThermaPenBlueProperty.Sensor2Notify},
            {  Guid.Parse("45544942-4c55-4554-4845-524db87ad705"), ThermaPenBlueProperty.CommandsNotifications1},
            {  Guid.Parse("45544942-4c55-4554-4845-524db87ad706"), ThermaPenBlueProperty.CommandsNotifications2},
            {  Guid.Parse("45544942-4c55-4554-4845-524db87ad707"), ThermaPenBlueProperty.Sensor1Settings},
            {  Guid.Parse("45544942-4c55-4554-4845-524db87ad708"), ThermaPenBlueProperty.Sensor2Settings},
            {  Guid.Parse("45544942-4c55-4554-4845-524db87ad709"), ThermaPenBlueProperty.InstrumentSettings},
            {  Guid.Parse("45544942-4c55-4554-4845-524db87ad70a"), ThermaPenBlueProperty.TrimSettings},
            {  Guid.Parse("00002a24-0000-1000-8000-00805f9b34fb"), ThermaPenBlueProperty.ModelNumber},
            {  Guid.Parse("00002a25-0000-1000-8000-00805f9b34fb"), ThermaPenBlueProperty.SerialNumber},
            {  Guid.Parse("00002a26-0000-1000-8000-00805f9b34fb"), ThermaPenBlueProperty.FirmwareRevision},
            {  Guid.Parse("00002a27-0000-1000-8000-00805f9b34fb"), ThermaPenBlueProperty.HardwareRevision},
            {  Guid.Parse("00002a28-0000-1000-8000-00805f9b34fb"), ThermaPenBlueProperty.SoftwareRevision},
            {  Guid.Parse("00002a29-0000-1000-8000-00805f9b34fb"), ThermaPenBlueProperty.ManufacturerName},
        };

        public override IList<Guid> ServiceIdentifiers
        {
            get { return serviceIdentifiers; }
        }

        public IDictionary<Guid, ThermaPenBlueProperty> Characteristics
        {
            get
            {
                return characteristics;
            }
        }

        public override Guid InstrumentSettingsServiceId
        {
            // Built fresh on each get; its value equals the vendor service entry in
            // serviceIdentifiers.
            get { return new Guid("45544942-4c55-4554-4845-524db87ad700"); }
        }

        public override Guid InstrumentSettingsCharacteristicId
        {
            // Same GUID as the InstrumentSettings key in the characteristics map.
            get { return new Guid("45544942-4c55-4554-4845-524db87ad709"); }
        }

        /// <summary>
        /// Eight bytes; DefaultInstrumentSettings returns this same array instance, so a caller
        /// that changes it changes the default for all instances.
        /// </summary>
        private static readonly byte[] DefaultThermaSettings = {
            0x01, // ManualSleepEnabled 
            0x01, // Sound 
            0x00,
            0x0A, // AlertHighTemp
            0x00,
            0x00,
            0x02, // AlertLowTemp
            0x5F
        };
        

        public override byte[] DefaultInstrumentSettings
        {
            get { return DefaultThermaSettings; }
        }

        public override bool ShouldCompareToDefaultInstrumentSettings()
        {
            if(Name.Contains("One"))
            {
                return false;
            }
            return false;
        }

        public override PropertyType PropertyTypeFor(Guid id)
        {
            // Guard first, because the dictionary indexer would throw KeyNotFoundException for an
            // unmapped GUID.
            if (!characteristics.ContainsKey(id))
            {
                return PropertyType.Unknown;
            }
            return Characteristics[id].ToPropertyType();
        }

        public override ushort TranslateBatteryLevel(byte[] data)
        {
            // Null or empty input yields 0, which is indistinguishable from a real empty-battery
            // reading.
            if (data == null || data.Length == 0)
            {
                return 0;
            }
            // Only the first byte is used, giving 0 to 255; any further bytes are ignored.
            return data[0];
        }

        public override Temperature TranslateTemperature(byte[] data)
        {
            // Only a payload of exactly four bytes is decoded; any other length returns null.
            if (data == null || data.Length != 4)
            {
                return null;
            }
            // Reads a single-precision float in the machine's byte order, treats it as Celsius,
            // then converts it to the preferred unit.
            return new Temperature(BitConverter.ToSingle(data, 0), TemperatureUnit.Celsius).As(Temperature.PreferredUnit);
        }

        public override bool TranslateDidPressButton(byte[] data, PropertyType lastPropertyType)
        {
            // workaround +1/-1.. this allows us to ignore double notify between degF and degC
            if (lastPropertyType == PropertyType.ButtonPressed)
            {
                Logger.Warn("Gatt characteristic translation - Probe button pressed. Ignored - potential gallop.");
                return false;
            }
            // Needs at least two bytes for the Int16 read below; extra bytes are ignored.
            if (data == null || data.Length < 2)
            {
                Logger.Info("Probe Data Length Insufficient");
                return false;
            }
            // Machine byte order, so on a little-endian host bytes 01 00 give 1 and the method
            // returns true, while 00 01 give 256 and it returns false.
            short notify = BitConverter.ToInt16(data, 0);
            Logger.Info("Probe Notification: " + notify);
            return notify == 1;
        }

        public override string TranslateInstrumentSettings(byte[] data)
        {
            // Formats the bytes as hyphen-separated hex pairs, e.g. {0x01, 0x0A} becomes "01-0A";
            // null input throws ArgumentNullException.
            return BitConverter.ToString(data);
        }
    }
}
