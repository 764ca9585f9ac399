/*
 * Configures a GATT probe whose readings arrive as ASCII text rather than binary values. The
 * static tables list the services to discover and map known characteristic ids to
 * DishTempBlueProperty, which PropertyTypeFor turns into the shared PropertyType that the base
 * NotificationFor builds on. Received bytes become text in TranslateDishTempData, which
 * TranslateTemperature splits and parses.
 */
using System;
using System.Collections.Generic;
using System.Text;
using AlnoVio.Core.Models;
using AlnoVio.Logging;

namespace AlnoVio.Core.Configurations.Bluetooth
{
    /// <summary>
    /// Probe configuration for the DishTemp Blue (advertised as TMW012BT). Its readings come as text
    /// records "actual,max,unit" on the secondary (max) stream of the vendor service, which ProbeGatt
    /// configures with the "RD"/"PO"/"PD" commands.
    /// </summary>
    internal sealed class DishTempBlue : ProbeConfigurationGatt
    {
        private static string[] ProbeTypes = new string[] { "TMW012BT", "DishTemp Blue", "DishTempBlue" };

        /// <summary>
        /// Vendor service on the same base as the ThermaPen Blue one; its characteristics follow the
        /// vendor members of DishTempBlueProperty in order (...d801 to ...d803).
        /// </summary>
        private static readonly Guid vendorServiceId = Guid.Parse("45544942-4c55-4554-4845-524db87ad800");

        /// <summary>
        /// Service ids exposed through ServiceIdentifiers; vendorServiceId is the only entry not on
        /// the Bluetooth base UUID.
        /// </summary>
        private static IList<Guid> serviceIdentifiers = new List<Guid>()
        {
            Guid.Parse("00001800-0000-1000-8000-00805f9b34fb"),
            Guid.Parse("00001801-0000-1000-8000-00805f9b34fb"),
            Guid.Parse("0000180a-0000-1000-8000-00805f9b34fb"),
            vendorServiceId,
            Guid.Parse("0000180f-0000-1000-8000-00805f9b34fb")
        };

        /// <summary>
        /// Maps characteristic ids to DishTempBlueProperty; an id missing here comes out of
        /// PropertyTypeFor as PropertyType.Unknown.
        /// </summary>
        private static IDictionary<Guid, DishTempBlueProperty> characteristics = new Dictionary<Guid, DishTempBlueProperty>()
        {
            {  Guid.Parse("00002a00-0000-1000-8000-00805f9b34fb"), DishTempBlueProperty.DeviceName },
            {  Guid.Parse("00002a01-0000-1000-8000-00805f9b34fb"), DishTempBlueProperty.Unnamed1 },
            {  Guid.Parse("00002a04-0000-1000-8000-00805f9b34fb"), DishTempBlueProperty.Unnamed2 },
            {  Guid.Parse("00002a05-0000-1000-8000-00805f9b34fb"), DishTempBlueProperty.Unnamed3 },
            {  Guid.Parse("00002aa6-0000-1000-8000-00805f9b34fb"), DishTempBlueProperty.CentralAddressResolution },
            {  Guid.Parse("45544942-4c55-4554-4845-524db87ad801"), DishTempBlueProperty.MaxTemp },
            {  Guid.Parse("45544942-4c55-4554-4845-524db87ad802"), DishTempBlueProperty.UnitFormat },
            {  Guid.Parse("45544942-4c55-4554-4845-524db87ad803"), DishTempBlueProperty.ResetMax },
        };

        /// <summary>
        /// Uses the same case-sensitive substring test as the other probe configurations, under its
        /// own name; the first matching key is logged.
        /// </summary>
        public static bool MatchesDishTemp(string name)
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

        public override Guid SecondaryTemperatureAccess => vendorServiceId;

        /// <summary>
        /// This is the same id as the MaxTemp entry in characteristics, so the secondary stream
        /// maps to PropertyType.MaxTemperature and the base class raises MaxTemperatureCaptured for
        /// it.
        /// </summary>
        public override Guid SecondaryTemperatureCharacteristic => Guid.Parse("45544942-4c55-4554-4845-524db87ad801");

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
            // Only four properties have a shared PropertyType; the unnamed entries and
            // CentralAddressResolution fall through to Unknown.
            switch (characteristics[id])
            {
                case DishTempBlueProperty.DeviceName:
                    return PropertyType.DeviceName;
                case DishTempBlueProperty.MaxTemp:
                    return PropertyType.MaxTemperature;
                case DishTempBlueProperty.UnitFormat:
                    return PropertyType.UnitFormat;
                case DishTempBlueProperty.ResetMax:
                    return PropertyType.ResetMax;
            }
            return PropertyType.Unknown;
        }

        public override ushort TranslateBatteryLevel(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return 0;
            }
            // The first byte is passed through unscaled, and any further bytes are ignored.
            return data[0];
        }

        /// <summary>
        /// The actual reading, the first field of an "actual,max,unit" record; null when it does not parse.
        /// </summary>
        public override Temperature TranslateTemperature(byte[] data)
        {
            // A null string from TranslateDishTempData passes through ?. so null data ends as a
            // null result.
            string[] segments = TranslateDishTempData(data)?.Split(',');
            if (segments == null || segments.Length < 3)
            {
                return null;
            }
            // Only an exact "C" selects Celsius; any other third field, including "c" or "C"
            // followed by a line ending, is read as Fahrenheit. For example, "71.4,85.0,F" gives
            // 71.4 °F.
            TemperatureUnit unit = segments[2] == "C" ? TemperatureUnit.Celsius : TemperatureUnit.Fahrenheit;
            // The max field is not used here; if Temperature.Parse returns null, so does this
            // method.
            return Temperature.Parse(segments[0], unit)?.As(Temperature.PreferredUnit);
        }

        public override bool TranslateDidPressButton(byte[] data, PropertyType lastPropertyType)
        {
            return false;
        }

        public override string TranslateInstrumentSettings(byte[] data)
        {
            // Gives hyphen-separated hex, so the bytes 0x01 and 0xAB give "01-AB".
            return BitConverter.ToString(data);
        }

        public override string TranslateDishTempData(byte[] data)
        {
            if (data == null)
            {
                return null;
            }
            // Each byte becomes one character; bytes above 127 decode as '?'.
            return Encoding.ASCII.GetString(data);
        }
    }
}
