/*
 * Builds the XML body named diagnostics from a DeviceDiagnostics model. Create copies the raw
 * strings and asks the model for its formatted descriptions. XmlSerializer then writes each
 * property as a child element named exactly as the property, including its casing.
 */
namespace AlnoVio.Core.Services.ApiModels
{
    using System.Xml.Serialization;
    using AlnoVio.Core.Models;

    [XmlType(AnonymousType = true)]
    [XmlRoot(ElementName ="diagnostics", Namespace ="", IsNullable = false)]
    public class ApiDeviceDiagnostics {
        
        public string batteryLevel {
            get;
            set;
        }
        
        public string uptime {
            get;
            set;
        }
        
        public string modDate {
            get;
            set;
        }
        
        public string ramUsage {
            get;
            set;
        }
        
        public string kernelMD5 {
            get;
            set;
        }
        
        public string appVersion {
            get;
            set;
        }
        
        public string appBuild {
            get;
            set;
        }
        
        public string AvailableMemory {
            get;
            set;
        }

        public static ApiDeviceDiagnostics Create(DeviceDiagnostics diagnostics)
        {
            // ramUsage formats UsedRam with at most two decimals, so 512.456 becomes "512.46" and
            // 3 becomes "3", while a null UsedRam leaves ramUsage null.
            return new ApiDeviceDiagnostics
            {
                appBuild = diagnostics.AppBuild,
                appVersion = diagnostics.AppVersion,
                AvailableMemory = diagnostics.GetAvailableMemoryDescription(),
                batteryLevel = diagnostics.GetBatteryLevelDescription(),
                kernelMD5 = diagnostics.KernelMd5,
                modDate = diagnostics.ModDate,
                ramUsage = diagnostics.UsedRam?.ToString("0.##"),
                uptime = diagnostics.GetUptimeDescription()
            };
        }
    }


}
