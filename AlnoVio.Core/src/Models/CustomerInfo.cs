using System;
using System.Collections.Generic;
using AlnoVio.Core.Data;
using AlnoVio.Core.Services;
using AlnoVio.Logging;
using SQLite;

namespace AlnoVio.Core.Models
{
    /// <summary>
    /// The account's location settings from the server, kept as one row. Lists and credentials are
    /// not columns; the list configuration and holidays have tables of their own.
    /// </summary>
    public class CustomerInfo : EntityBase
    {
        public string CustomerName { get; set; }

        public string TimeZone { get; set; }

        public int TimeZoneOffset { get; set; }

        public int AutoDstAdjust { get; set; }

        public string TimeServer { get; set; }

        public string AssessmentServer { get; set; }

        public int? RetryLimit { get; set; }

        public LogLevel LogLevel { get; set; }

        public bool LocalLogs { get; set; }

        public int GroupId { get; set; }

        public int LocationId { get; set; }

        public bool IsAssessmentUser { get; set; }

        public bool IsTaskUser { get; set; }

        public bool IsMessageUser { get; set; }

        public TimeSpan? PhoneHomeTime { get; set; }

        [Ignore]
        public GlobalListConfiguration ListConfiguration { get; set; }

        [Ignore]
        public List<Module> Modules { get; set; }

        [Ignore]
        public List<string> ProbeColors { get; set; }

        [Ignore]
        public IList<HolidayDefinition> Holidays { get; set; }

        [Ignore]
        public S3Credentials S3Credentials { get; set; }
    }
}
