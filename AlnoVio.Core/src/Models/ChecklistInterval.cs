using System;
using AlnoVio.Core.Data;
using SQLite;

namespace AlnoVio.Core.Models
{
    /// <summary>
    /// Defines the days and times for a checklist to appear / expire.
    /// </summary>
    public class ChecklistInterval : EntityBase
    {
		/// <summary>
		/// Parameterless constructor for SQLite-net materialization. It skips the midnight rollover
		/// applied by the other constructor.
		/// </summary>
		public ChecklistInterval(){}
        /// <summary>
        /// Initializes a new instance of the <see cref="AlnoVio.Core.Models.ChecklistInterval"/> class.
        /// </summary>
        /// <param name="start">Start.</param>
        /// <param name="end">End.</param>
        /// <param name="alertTime">Alert time.</param>
        public ChecklistInterval(TimeSpan start, TimeSpan end, TimeSpan? alertTime = null)
        {
            // An end time before the start means the interval crosses midnight. For example, 22:00
            // to 02:00 stores an EndTime of 1.02:00, which is 26 hours. An equal start and end is
            // left as a zero-length interval.
            if (end < start)
            {
                end += new TimeSpan(1 , 0, 0, 0);
            }

            // Values are assigned after the rollover, so EndTime is never below StartTime when
            // this constructor is used.
            this.StartTime = start;
            this.EndTime = end;
            this.AlertTime = alertTime;
        }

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
        /// Gets or sets a value indicating whether this <see cref="AlnoVio.Core.Models.ChecklistInterval"/> can notify.
        /// </summary>
        /// <value><c>true</c> if can notify; otherwise, <c>false</c>.</value>
        public bool CanNotify { get; set; }

        /// <summary>
        /// Gets or sets the external ID.
        /// </summary>
        /// <value>The external ID.</value>
		[Indexed]
		public string ExternalId { get; set; }
        /// <summary>
        /// Gets the start date.
        /// </summary>
        /// <returns>The start date.</returns>
        /// <param name="baseDate">Base date.</param>
        public DateTime GetStartDate(DateTime baseDate)
        {
            // The result lands on baseDate's calendar day. The time of day in baseDate is
            // discarded.
            return GetDateTime(baseDate, this.StartTime);
        }

        /// <summary>
        /// Gets the end date.
        /// </summary>
        /// <returns>The end date.</returns>
        /// <param name="baseDate">Base date.</param>
        public DateTime GetEndDate(DateTime baseDate)
        {
            // With a rolled-over EndTime, such as 26 hours, this gives the next calendar day's
            // time.
            return GetDateTime(baseDate, this.EndTime);
        }

        /// <summary>
        /// Gets the alert date.
        /// </summary>
        /// <returns>The alert date.</returns>
        /// <param name="baseDate">Base date.</param>
        public DateTime? GetAlertDate(DateTime baseDate)
        {
            // A zero alert time is treated the same as no alert, so midnight can never be used as
            // an alert time.
            if (this.AlertTime == null || this.AlertTime == TimeSpan.Zero)
            {
                return null;
            }

            return GetDateTime(baseDate, this.AlertTime.Value);
        }

        /// <summary>
        /// Determines whether this instance is in the future based on the baseDate.
        /// </summary>
        /// <returns><c>true</c> if this instance is future the specified baseDate; otherwise, <c>false</c>.</returns>
        /// <param name="baseDate">Base date.</param>
        public bool IsFuture(DateTime baseDate)
        {
            // Compares against baseDate including its time. For example, a 09:00 start with
            // baseDate 08:30 on the same day returns true.
            return (GetDateTime(baseDate, this.StartTime) > baseDate); // for now, there is no spreading of a single checklist instance across midnight. 
        }

        /// <summary>
        /// Determines whether this instance is past date the specified baseDate.
        /// </summary>
        /// <returns><c>true</c> if this instance is past date the specified baseDate; otherwise, <c>false</c>.</returns>
        /// <param name="baseDate">Base date.</param>
        public bool IsPast(DateTime baseDate)
        {
            // A rolled-over EndTime pushes the end into the next day, so an overnight interval is
            // not past until that next-day end time.
            return (GetDateTime(baseDate, this.EndTime) < baseDate); // for now, there is no spreading of a single checklist instance across midnight. 
        }

        /// <summary>
        /// Determines whether the target lies within this interval on the baseDate's day.
        /// </summary>
        /// <returns><c>true</c> if the target is within the interval; otherwise, <c>false</c>.</returns>
        /// <param name="baseDate">Base date.</param>
        /// <param name="target">Target date.</param>
        public bool Matches(DateTime baseDate, DateTime target)
        {
            // Both ends are anchored to baseDate's day, and the bounds are inclusive. The target
            // may fall on a different day from baseDate.
            var start = GetDateTime(baseDate, this.StartTime);
            var end = GetDateTime(baseDate, this.EndTime);
            return target >= start && target <= end;
        }

        /// <summary>
        /// Gets a DateTime including baseDate's date and timespan's time as of.
        /// </summary>
        /// <returns>The date time.</returns>
        /// <param name="baseDate">Base date.</param>
        /// <param name="timespan">Timespan.</param>
        private static DateTime GetDateTime(DateTime baseDate, TimeSpan timespan)
        {
            // Adding a TimeSpan of 24 hours or more moves the result onto a later date instead of
            // wrapping.
            return baseDate.Date + timespan;
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="AlnoVio.Core.Models.ChecklistInterval"/>.
        /// </summary>
        /// <returns>A <see cref="System.String"/> that represents the current <see cref="AlnoVio.Core.Models.ChecklistInterval"/>.</returns>
        public override string ToString()
        {
            // Shows a rolled-over end in day format, such as 1.02:00:00.
            return $"{this.StartTime} - {this.EndTime}";
        }
    }
}
