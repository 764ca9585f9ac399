using System;
using System.Globalization;
using Xamarin.Essentials;

namespace AlnoVio.Core.Models
{
    /// <summary>
    /// A snapshot of the device's state, filled by the platform's device info service and sent to
    /// the server with the diagnostics. RAM figures are in megabytes; a negative AvailableRam means
    /// the platform could not read memory. Null means not read.
    /// </summary>
    public class DeviceDiagnostics
    {
        public string AppVersion { get; set; }

        public string AppBuild { get; set; }

        public string KernelMd5 { get; set; }

        public string ModDate { get; set; }

        public TimeSpan? Uptime { get; set; }

        public double? AllocatedRam { get; set; }

        public double? AvailableRam { get; set; }

        public double? FreeRam { get; set; }

        public double? TotalRam { get; set; }

        public double? UsedRam { get; set; }

        public string NetworkName { get; set; }

        public bool IsConnectionWifi { get; set; }

        public int? ConnectionRssi { get; set; }

        public int? ConnectionRssiAsPercentage { get; set; }

        /// <summary>
        /// For example "512.5 MB"; null when memory could not be read.
        /// </summary>
        public string GetAvailableMemoryDescription()
        {
            if (!AvailableRam.HasValue || AvailableRam.Value < 0)
                return null;

            return AvailableRam.Value.ToString("0.##", CultureInfo.InvariantCulture) + " MB";
        }

        /// <summary>
        /// The device's charge level when called, for example "85%"; null when it is unknown.
        /// </summary>
        public string GetBatteryLevelDescription()
        {
            var level = Battery.ChargeLevel;
            if (level < 0)
                return null;

            return (level * 100).ToString("0", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// Days, hours, minutes and seconds since boot, for example "3.04:12:09".
        /// </summary>
        public string GetUptimeDescription()
        {
            return Uptime?.ToString(@"d\.hh\:mm\:ss", CultureInfo.InvariantCulture);
        }
    }
}
