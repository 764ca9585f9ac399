/*
 * Reads the customerInfo settings document and turns it into the CustomerInfo model. XmlSerializer
 * fills ApiCustomerInfo and its nested types from elements and attributes. CreateCustomerInfo then
 * copies the scalar fields, parses the log level and the first phone-home time, maps modules and
 * probe colors, and asks ApiGlobalListConfiguration for list behavior. That list step depends on
 * Specified flags, which deserialization sets, so an attribute left out of the XML becomes null
 * rather than false. An instance built by hand in code needs those flags set for its values to
 * carry over.
 */
namespace AlnoVio.Core.Services.ApiModels
{
    using AlnoVio.Core.Models;
    using AlnoVio.Logging;
    using System;
    using System.Linq;

    [System.Xml.Serialization.XmlType(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false, ElementName = "customerInfo")]
    public class ApiCustomerInfo
    {

        [System.Xml.Serialization.XmlElementAttribute("timezone")]
        public string timezone { get; set; }

        /// <summary>
        /// This is non-nullable, so a missing timezoneOffset element deserializes as 0, while
        /// correctiveRetryLimit stays null when absent.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("timezoneOffset")]
        public int timezoneOffset { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("autoDSTadjust")]
        public int autoDSTadjust { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("timeServer")]
        public string timeServer { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("logLevel")]
        public string logLevel { get; set; }

        /// <summary>
        /// XmlSerializer reads these bool elements as xs:boolean, so it accepts true, false, 1 and
        /// 0, and any other text makes deserialization fail.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("displayFreq")]
        public bool displayFreq { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("customerName")]
        public string customerName { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("signalLevel")]
        public bool signalLevel { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("correctiveRetryLimit")]
        public int? correctiveRetryLimit { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("listConfiguration")]
        public ApiGlobalListConfiguration listConfiguration { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("dualProbes")]
        public bool dualProbes { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("customerLogo")]
        public ApiImageInfo customerLogo { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("customerBackground")]
        public ApiImageInfo customerBackground { get; set; }

        /// <summary>
        /// This is read as a phoneHomeTimes wrapper that holds phoneHome items, and
        /// CreateCustomerInfo uses only the first item.
        /// </summary>
        [System.Xml.Serialization.XmlArrayAttribute("phoneHomeTimes")]
        [System.Xml.Serialization.XmlArrayItemAttribute("phoneHome")]
        public string[] phoneHomeTimes { get; set; }

        [System.Xml.Serialization.XmlArrayAttribute("modules")]
        [System.Xml.Serialization.XmlArrayItemAttribute("module")]
        public ApiCustomerInfoModule[] modules { get; set; }

        [System.Xml.Serialization.XmlArrayAttribute("probeOptions")]
        [System.Xml.Serialization.XmlArrayItemAttribute("probeColor")]
        public string[] probeColors { get; set; }

        /// <summary>
        /// Missing optional parts fall back instead of failing: with no listConfiguration the
        /// result still gets a fresh GlobalListConfiguration, and no usable phone-home time leaves
        /// PhoneHomeTime null.
        /// </summary>
        public CustomerInfo CreateCustomerInfo()
        {
            var info = new CustomerInfo
            {
                CustomerName = this.customerName,
                TimeZone = this.timezone,
                TimeServer = this.timeServer,
                TimeZoneOffset = this.timezoneOffset,
                AutoDstAdjust = this.autoDSTadjust,
                RetryLimit = this.correctiveRetryLimit,
                LogLevel = ParseLogLevel(logLevel)
            };

            info.ListConfiguration = this.listConfiguration?.CreateGlobalListConfiguration() ?? new GlobalListConfiguration();
            // An absent modules element yields an empty list.
            info.Modules = (this.modules ?? new ApiCustomerInfoModule[0]).Select(x => new Module
            {
                Name = x.name,
                Number = x.number
            }).ToList();
            // Unlike Modules, ProbeColors stays null when probeOptions is absent, so readers must
            // handle null here.
            info.ProbeColors = probeColors?.ToList();
            // Only the first phoneHome entry is parsed, so "02:30" gives 2 hours 30 minutes, while
            // a missing or empty array gives null.
            info.PhoneHomeTime = ParseTime(phoneHomeTimes?.FirstOrDefault());

            return info;
        }

        /// <summary>
        /// Matching ignores case through ToUpper, so "debug" and "System" both map to Debug, and
        /// null, empty or unknown text such as "trace" falls back to Info.
        /// </summary>
        private static LogLevel ParseLogLevel(string logLevel)
        {
            switch (logLevel?.ToUpper())
            {
                case "ERROR": return LogLevel.Error;
                case "INFO": return LogLevel.Info;
                case "SYSTEM":
                case "DEBUG": return LogLevel.Debug;
                case "VERBOSE": return LogLevel.Verbose;
                case "WARNING": return LogLevel.Warn;
                default: return LogLevel.Info;
            }
        }

        /// <summary>
        /// Parses with the current culture, and null, empty or malformed text returns null instead
        /// of throwing, so a bad phone-home time does not stop the settings conversion.
        /// </summary>
        private static TimeSpan? ParseTime(string time)
        {
            if (!TimeSpan.TryParse(time, out var result))
            {
                return null;
            }

            return result;
        }
    }

    /// <summary>
    /// Holds list behavior flags read from the attributes of listConfiguration. Each bool has a
    /// paired Specified property that XmlSerializer sets to true when the attribute is present, and
    /// XmlIgnore keeps those pairs out of the XML.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class ApiGlobalListConfiguration {
        
        [System.Xml.Serialization.XmlAttributeAttribute("listSelectionBehavior_removeWhenComplete")]
        public bool listSelectionBehavior_removeWhenComplete {
            get;
            set;
        }

        /// <summary>
        /// When this flag is false, the matching value counts as not given whatever its bool value,
        /// and when writing, XmlSerializer emits the attribute only if the flag is true.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool listSelectionBehavior_removeWhenCompleteSpecified {
            get;
            set;
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute("listCABehavior_allowTextEntry")]
        public bool listCABehavior_allowTextEntry {
            get;
            set;
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool listCABehavior_allowTextEntrySpecified {
            get;
            set;
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute("listSelectionBehavior_allowSkip")]
        public bool listSelectionBehavior_allowSkip {
            get;
            set;
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool listSelectionBehavior_allowSkipSpecified {
            get;
            set;
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute("listSelectionBehavior_removeWhenExpired")]
        public bool listSelectionBehavior_removeWhenExpired {
            get;
            set;
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool listSelectionBehavior_removeWhenExpiredSpecified {
            get;
            set;
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute("listBehavior_confirmWhenIncomplete")]
        public bool listBehavior_confirmWhenIncomplete {
            get;
            set;
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool listBehavior_confirmWhenIncompleteSpecified {
            get;
            set;
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute("listView_noShowInSpec")]
        public bool listView_noShowInSpec {
            get;
            set;
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool listView_noShowInSpecSpecified {
            get;
            set;
        }

        /// <summary>
        /// Each Specified flag chooses between the parsed value and null. XML with only
        /// listSelectionBehavior_allowSkip="true" gives AllowSkip true and every other property
        /// null, so null means not configured rather than false.
        /// </summary>
        public GlobalListConfiguration CreateGlobalListConfiguration()
        {
            // Names differ between the XML and the model: removeWhenComplete feeds HideCompleted,
            // removeWhenExpired feeds HideExpired, and listView_noShowInSpec feeds NoShowInSpec.
            var result = new GlobalListConfiguration
            {
                NoShowInSpec = this.listView_noShowInSpecSpecified ? (bool?)this.listView_noShowInSpec : null,
                HideCompleted = this.listSelectionBehavior_removeWhenCompleteSpecified ? (bool?)this.listSelectionBehavior_removeWhenComplete : null,
                HideExpired = this.listSelectionBehavior_removeWhenExpiredSpecified ? (bool?)this.listSelectionBehavior_removeWhenExpired : null,
                AllowSkip = this.listSelectionBehavior_allowSkipSpecified ? (bool?)this.listSelectionBehavior_allowSkip : null,
                AllowTextEntry = this.listCABehavior_allowTextEntrySpecified ? (bool?)this.listCABehavior_allowTextEntry : null,
                ConfirmWhenIncomplete = this.listBehavior_confirmWhenIncompleteSpecified ? (bool?)this.listBehavior_confirmWhenIncomplete : null,
            };

            return result;
        }
    }

    /// <summary>
    /// Describes an image by its url and md5 attribute values, both kept as raw strings.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class ApiImageInfo {
        
        [System.Xml.Serialization.XmlAttributeAttribute("md5")]
        public string md5 {
            get;
            set;
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute("url")]
        public string url {
            get;
            set;
        }
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class ApiCustomerInfoPhoneHomeTimes {
        
        [System.Xml.Serialization.XmlArrayAttribute("phoneHome")]
        public string phoneHome {
            get;
            set;
        }
    }

    /// <summary>
    /// Holds one module entry, whose name and number stay strings and are copied unchanged into
    /// Module.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class ApiCustomerInfoModule {
        
        [System.Xml.Serialization.XmlElementAttribute("name")]
        public string name {
            get;
            set;
        }
        
        [System.Xml.Serialization.XmlElementAttribute("number")]
        public string number {
            get;
            set;
        }
    }
}
