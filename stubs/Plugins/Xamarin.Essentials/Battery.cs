// Stand-in for Xamarin.Essentials Battery: this machine's battery and power supply, read from
// /sys/class/power_supply. A machine with no battery runs on mains: full, NotPresent, AC.
using System.IO;
using System.Linq;

namespace Xamarin.Essentials
{
    /// <summary>
    /// ChargeLevel averages the capacity files of every supply whose type is Battery and scales the
    /// result to 0–1, so batteries at 80 and 60 give 0.7. State reads only the first such supply
    /// listed. PowerSource checks mains first, then USB, then wireless.
    /// </summary>
    public enum BatteryState
    {
        Unknown,
        Charging,
        Discharging,
        Full,
        NotCharging,
        NotPresent
    }

    public enum BatteryPowerSource
    {
        Unknown,
        Battery,
        AC,
        Usb,
        Wireless
    }

    public static class Battery
    {
        private const string Root = "/sys/class/power_supply";

        public static double ChargeLevel
        {
            get
            {
                var levels = Supplies("Battery").Select(d => Read(d, "capacity")).Where(c => c != null).Select(double.Parse).ToList();
                return levels.Count == 0 ? 1.0 : levels.Average() / 100.0;
            }
        }

        public static BatteryState State
        {
            get
            {
                var battery = Supplies("Battery").FirstOrDefault();
                if (battery == null)
                {
                    return BatteryState.NotPresent;
                }
                switch (Read(battery, "status"))
                {
                    case "Charging": return BatteryState.Charging;
                    case "Discharging": return BatteryState.Discharging;
                    case "Full": return BatteryState.Full;
                    case "Not charging": return BatteryState.NotCharging;
                    default: return BatteryState.Unknown;
                }
            }
        }

        public static BatteryPowerSource PowerSource
        {
            get
            {
                if (Online("Mains")) return BatteryPowerSource.AC;
                if (Online("USB")) return BatteryPowerSource.Usb;
                if (Online("Wireless")) return BatteryPowerSource.Wireless;
                return Supplies("Battery").Any() ? BatteryPowerSource.Battery : BatteryPowerSource.AC;
            }
        }

        private static bool Online(string type) => Supplies(type).Any(d => Read(d, "online") == "1");

        private static string[] Supplies(string type) =>
            Directory.Exists(Root) ? Directory.GetDirectories(Root).Where(d => Read(d, "type") == type).ToArray() : new string[0];

        private static string Read(string dir, string name)
        {
            var path = Path.Combine(dir, name);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
    }
}
