/*
 * Reads the rsp reply of a hash check: the stat attribute of the root goes into OverallStatus,
 * query echoes md5 and deviceID, and status carries the update flag.
 */
using System.Xml.Serialization;

namespace AlnoVio.Core.Services.ApiModels
{
    [XmlType(AnonymousType = true)]
    [XmlRoot(ElementName = "rsp", Namespace = "", IsNullable = false)]
    public class HashCheckResponse
    {
        public HashCheckQuery query { get; set; }

        public HashCheckStatus status { get; set; }

        [XmlAttribute("stat")]
        public string OverallStatus { get; set; }

        /// <summary>
        /// The comparison is exact and case-sensitive: only update="yes" gives true, so "Yes",
        /// "true" or a missing status element all give false.
        /// </summary>
        [XmlIgnore]
        public bool NeedsUpdate => status?.update == "yes";
    }

    [XmlType(AnonymousType = true)]
    public class HashCheckQuery
    {
        [XmlAttribute()]
        public string md5 { get; set; }

        [XmlAttribute()]
        public string deviceID { get; set; }
    }
    
    [XmlType(AnonymousType = true)]
    public class HashCheckStatus
    {
        [XmlAttribute()]
        public string update { get; set; }
    }
}
