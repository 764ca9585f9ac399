/*
 * Holds one assessment row for the SQLite store: server fields kept as text, local progress flags,
 * and date checks that parse the stored StartDate and EndDate text again on each call. Categories
 * and the two TimeSpan getters are marked [Ignore], so they are not columns, and Categories stays
 * null unless something sets it.
 */
using AlnoVio.Core.Data;
using System;
using System.Collections.Generic;
using SQLite;

namespace AlnoVio.Core.Models.Assessment
{
    public class Assessment : EntityBase
    {
        [Ignore]
        public IList<AssessmentCategory> Categories { get; set; }

        /// <summary>
        /// Parsed with TimeSpan.Parse on every read, so text it cannot read makes the getter throw
        /// FormatException.
        /// </summary>
        [Ignore]
        public TimeSpan StartTime {  get {  return  TimeSpan.Parse(StartDate); } }

        [Ignore]
        public TimeSpan EndTime { get { return TimeSpan.Parse(EndDate); } }

        // Remote Values Here
        public string Name { get; set; }

        [Indexed]
        public string AssessmentStringId { get; set; }

        public string Revision { get; set; }

        public string Occurrence { get; set; }

        public string PeriodText { get; set; }

        public string StartDate { get; set; }

        public string EndDate { get; set; }

        public string AssignmentText { get; set; }
        
        public string Configuration { get; set; }

        public string CreatedAt { get; set; }

        public string UpdatedAt { get; set; }

        public int Version { get; set; }

        public bool IsHidden { get; set; }

        public int ProgressPercentage { get; set; }

        // Local Status Properties
        public bool IsCompleted { get; set; }

        public bool IsStarted { get; set; }

        public DateTime CompletedDateTime { get; set; }

        /// <summary>
        /// Both bounds are inclusive. Take a StartDate and EndDate that hold the same day with no
        /// time: a target at that day's midnight is active, but one at noon is not, because the
        /// parsed end is that midnight.
        /// </summary>
        public bool IsActive (DateTime target)
        {
            var start = DateTime.Parse(StartDate);
            var end = DateTime.Parse(EndDate);
            // Formatting target and parsing it back drops its fractional seconds, so the
            // comparison uses whole seconds.
            var targetDate = DateTime.Parse(target.ToString());

            return targetDate >= start && targetDate <= end;
        }

        /// <summary>
        /// The comparison is strict: a baseDate equal to the start is not future.
        /// </summary>
        public bool IsFuture(DateTime baseDate)
        {
            var start = DateTime.Parse(StartDate);
            return start > baseDate;
        }

        /// <summary>
        /// The comparison is strict: a baseDate equal to the end is not past.
        /// </summary>
        public bool IsPast (DateTime baseDate)
        {
            var end = DateTime.Parse(EndDate);
            return end < baseDate;
        }
    }
}
