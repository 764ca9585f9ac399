using System;
using AlnoVio.Core.Data;

namespace AlnoVio.Core.Models
{
    /// <summary>
    /// A location holiday from the server. StartDate stays the server's date string; StartTime
    /// applies when AllDay is false.
    /// </summary>
    public class HolidayDefinition : EntityBase
    {
        public int ExternalId { get; set; }

        public int GroupId { get; set; }

        public string Name { get; set; }

        public string StartDate { get; set; }

        public TimeSpan StartTime { get; set; }

        public bool Custom { get; set; }

        public bool AllDay { get; set; }

        public bool PauseListReminders { get; set; }

        public bool PauseTabletAlarms { get; set; }
    }
}
