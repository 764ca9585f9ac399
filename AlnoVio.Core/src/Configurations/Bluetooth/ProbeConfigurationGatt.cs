using System;
using System.Collections.Generic;
using System.Linq;
using AlnoVio.Core.Models;

namespace AlnoVio.Core.Configurations.Bluetooth
{
    /// <summary>
    /// Base of the GATT probe configurations: the probe's identity, the standard Device Information and
    /// Battery ids every probe shares, and the decoders each probe type supplies.
    /// </summary>
    public abstract class ProbeConfigurationGatt : IProbeConfigurationGatt
    {
        private static readonly Guid deviceInfoServiceId = Guid.Parse("0000180a-0000-1000-8000-00805f9b34fb");
        private static readonly Guid batteryServiceId = Guid.Parse("0000180f-0000-1000-8000-00805f9b34fb");
        private static readonly Guid firmwareCharacteristicId = Guid.Parse("00002a26-0000-1000-8000-00805f9b34fb");
        private static readonly Guid batteryCharacteristicId = Guid.Parse("00002a19-0000-1000-8000-00805f9b34fb");

        public ProbeConfigurationGatt()
        {
        }

        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public string Manufacturer { get; set; }
        public string ModelNumber { get; set; }
        public string SerialNumber { get; set; }
        public string HardwareVersion { get; set; }
        public string FirmwareVersion { get; set; }

        public IConfigurationDelegateGatt Delegate { get; set; }

        public abstract IList<Guid> ServiceIdentifiers { get; }

        public virtual Guid DeviceInfoServiceId => deviceInfoServiceId;

        public virtual Guid BatteryServiceId => batteryServiceId;

        public virtual Guid FirmwareCharacteristicId => firmwareCharacteristicId;

        public virtual Guid BatteryCharacteristicId => batteryCharacteristicId;

        public abstract Guid InstrumentSettingsServiceId { get; }

        public abstract Guid InstrumentSettingsCharacteristicId { get; }

        /// <summary>
        /// Only a probe with a second (max/dish) stream has these; the others give Guid.Empty.
        /// </summary>
        public virtual Guid SecondaryTemperatureAccess => Guid.Empty;

        public virtual Guid SecondaryTemperatureCharacteristic => Guid.Empty;

        public abstract byte[] DefaultInstrumentSettings { get; }

        public abstract bool ShouldCompareToDefaultInstrumentSettings();

        public abstract PropertyType PropertyTypeFor(Guid id);

        /// <summary>
        /// The notification a characteristic raises, from the property it carries.
        /// </summary>
        public virtual NotificationType NotificationFor(Guid id)
        {
            switch (PropertyTypeFor(id))
            {
                case PropertyType.BatteryLevel:
                    return NotificationType.BatteryLevelChanged;
                case PropertyType.Temperature:
                    return NotificationType.TemperatureChanged;
                case PropertyType.IRTemperature:
                    return NotificationType.IRTemperatureChanged;
                case PropertyType.ButtonPressed:
                    return NotificationType.ButtonPressed;
                case PropertyType.MaxTemperature:
                    return NotificationType.MaxTemperatureCaptured;
            }
            return NotificationType.Unknown;
        }

        public abstract ushort TranslateBatteryLevel(byte[] data);

        public abstract Temperature TranslateTemperature(byte[] data);

        public abstract bool TranslateDidPressButton(byte[] data, PropertyType lastPropertyType);

        /// <summary>
        /// Probes that report a press on its own characteristic never press with a reading.
        /// </summary>
        public virtual bool TranslateDidPressButtonWithTemperature(byte[] data, PropertyType lastPropertyType)
        {
            return false;
        }

        public abstract string TranslateInstrumentSettings(byte[] data);

        /// <summary>
        /// True when the settings read back equal DefaultInstrumentSettings.
        /// </summary>
        public bool CompareToDefaultInstrumentSettings(byte[] data)
        {
            return data != null && DefaultInstrumentSettings != null && data.SequenceEqual(DefaultInstrumentSettings);
        }

        /// <summary>
        /// Only a probe with a dish-temperature stream decodes one.
        /// </summary>
        public virtual string TranslateDishTempData(byte[] data)
        {
            return null;
        }
    }
}
