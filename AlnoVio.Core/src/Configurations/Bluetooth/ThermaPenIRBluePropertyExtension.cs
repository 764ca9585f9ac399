/*
 * Maps the IR probe's `ThermaPenIRBlueProperty` values onto the app-wide `NotificationType` and
 * `PropertyType`. `ToPropertyType` is the overload `ThermaPenIRBlue.PropertyTypeFor` binds to for
 * every characteristic it recognises.
 */
namespace AlnoVio.Core.Configurations.Bluetooth
{
    public static class ThermaPenIRBluePropertyExtension
    {
        public static NotificationType ToNotificationType(this ThermaPenIRBlueProperty property)
        {
            switch (property)
            {
                case ThermaPenIRBlueProperty.BatteryLevel:
                    return NotificationType.BatteryLevelChanged;
                case ThermaPenIRBlueProperty.Sensor1Reading:
                    return NotificationType.TemperatureChanged;
                // Unlike the non-IR mapping, the second sensor raises its own IR temperature
                // notification instead of `Unknown`.
                case ThermaPenIRBlueProperty.Sensor2Reading:
                    return NotificationType.IRTemperatureChanged;
                case ThermaPenIRBlueProperty.CommandsNotifications1:
                    return NotificationType.ButtonPressed;
            }

            return NotificationType.Unknown;
        }

        public static PropertyType ToPropertyType(this ThermaPenIRBlueProperty property)
        {
            switch (property)
            {
                case ThermaPenIRBlueProperty.DeviceName:
                    return PropertyType.DeviceName;
                case ThermaPenIRBlueProperty.BatteryLevel:
                    return PropertyType.BatteryLevel;
                case ThermaPenIRBlueProperty.ManufacturerName:
                    return PropertyType.Manufacturer;
                case ThermaPenIRBlueProperty.FirmwareRevision:
                    return PropertyType.FirmwareVersion;
                case ThermaPenIRBlueProperty.HardwareRevision:
                    return PropertyType.HardwareVersion;
                case ThermaPenIRBlueProperty.ModelNumber:
                    return PropertyType.ModelNumber;
                case ThermaPenIRBlueProperty.SerialNumber:
                    return PropertyType.SerialNumber;
                case ThermaPenIRBlueProperty.Sensor1Notify:
                    return PropertyType.Temperature;
                case ThermaPenIRBlueProperty.Sensor1Reading:
                    return PropertyType.Temperature;
                // `IRTemperature` (`0x0101`) shares the `Temperature` bit in the `[Flags]`
                // `PropertyType`. A bitwise test for `Temperature` is true for both values, while
                // an equality test tells them apart.
                case ThermaPenIRBlueProperty.Sensor2Reading:
                    return PropertyType.IRTemperature;
                case ThermaPenIRBlueProperty.CommandsNotifications1:
                    return PropertyType.ButtonPressed;
                case ThermaPenIRBlueProperty.InstrumentSettings:
                    return PropertyType.InstrumentSettings;
            }

            // Unnamed members, `Sensor2Notify`, the command channel 2, sensor and trim settings,
            // software revision and the grouping members all return `Unknown`.
            return PropertyType.Unknown;
        }
    }

}
