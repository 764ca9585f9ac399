using System;
using System.Collections.Generic;
using AlnoVio.Core.Data;
using SQLite;

namespace AlnoVio.Core.Models
{
    /// <summary>
    /// Defines the days and times for a checklist to appear / expire.
    /// </summary>
    public class ChecklistIntervalDefinition : EntityBase
    {
        /// <summary>
        /// Gets or sets the checklist definition identifier.
        /// </summary>
        /// <value>The checklist definition identifier.</value>
        [Indexed]
        public int? ChecklistDefinitionId { get; set; }

        /// <summary>
        /// Gets or sets the start time.
        /// </summary>
        /// <value>The start time.</value>
        public TimeSpan StartTime { get; set; }

        /// <summary>
        /// Gets or sets the end time.
        /// </summary>
        /// <value>The end time.</value>
        public TimeSpan EndTime { get; set; }

        /// <summary>
        /// Gets or sets the alert time.
        /// </summary>
        /// <value>The alert time.</value>
        public TimeSpan? AlertTime { get; set; }

        /// <summary>
        /// Gets or sets whether this interval definition can be notified.
        /// </summary>
        /// <value><c>true</c> if can notify; otherwise, <c>false</c>.</value>
        public bool CanNotify { get; set; }  // Optional

        /// <summary>
        /// The schedule's extra and excluded dates ("rtimes", "extimes"), joined with '|'.
        /// </summary>
        public string ExtraTimes { get; set; }
        public string ExcludedTimes { get; set; }

		/// <summary>
		/// Gets or sets the external ID.
		/// </summary>
		/// <value>The external ID.</value>
		public string ExternalId { get; set; }

        /// <summary>
        /// Gets or sets the checklist interval schedules.
        /// </summary>
        /// <value>The checklist interval schedules.</value>
        [Ignore]
        public IList<ChecklistIntervalSchedule> ChecklistIntervalSchedules { get; set; }

        /// <summary>
        /// Creates a checklist interval.
        /// </summary>
        /// <returns>The checklist instance.</returns>
        public ChecklistInterval CreateChecklistInterval()
        {
			// The constructor applies the midnight rollover, so the instance's EndTime may differ
			// from this definition's EndTime.
			return new ChecklistInterval(this.StartTime, this.EndTime, this.AlertTime) { ExternalId =  this.ExternalId, CanNotify = this.CanNotify };
        }
    }
}
