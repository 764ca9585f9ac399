using AlnoVio.Core.Data;
using SQLite;

namespace AlnoVio.Core.Models
{
    /// <summary>
    /// Defines the schedule for a checklist.
    /// </summary>
    public class ChecklistIntervalSchedule : EntityBase
    {
        /// <summary>
        /// Gets or sets the external checklist interval identifier.
        /// </summary>
        /// <value>The external checklist interval identifier.</value>
        [Indexed]
        public string ExternalIntervalId { get; set; }

        /// <summary>
        /// Gets or sets the interval.
        /// </summary>
        /// <value>The interval.</value>
        public int Interval { get; set; }

        /// <summary>
        /// Gets or sets the type of the rule.
        /// </summary>
        /// <value>The type of the rule.</value>
        public string RuleType { get; set; }

        /// <summary>
        /// Gets or sets the week start.
        /// </summary>
        /// <value>The week start.</value>
        public int WeekStart { get; set; }

        /// <summary>
        /// Gets or sets the day.
        /// </summary>
        /// <value>The day.</value>
        public int? Day { get; set; }

        /// <summary>
        /// Gets or sets the hour of day.
        /// </summary>
        /// <value>The hour of day.</value>
        public int? HourOfDay { get; set; }
    }
}
