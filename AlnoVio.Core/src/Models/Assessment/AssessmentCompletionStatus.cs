/*
 * Records how far one assessment has got: a percentage, a count of required items done and a
 * completion time. It also keeps the server's start, stop and timestamp values as text alongside
 * the local started and completed flags.
 */
using AlnoVio.Core.Data;
using System;

namespace AlnoVio.Core.Models.Assessment
{
    public class AssessmentCompletionStatus : EntityBase
    {
        public string AssessmentName { get; set; }

        /// <summary>
        /// Stored as a double, while Assessment keeps its ProgressPercentage as an int.
        /// </summary>
        public double PercentComplete { get; set; }

        public int RequiredItemsComplete { get; set; }

        public bool IsDefinitionSync { get; set; }

        public DateTime Completed { get; set; }

        // Remote Values Here

        public string AssessmentStringId { get; set; }

        public string OrganizationString { get; set; }

        public string Occurrence { get; set; }

        public string StartTime { get; set; }

        public string StopTime { get; set; }

        public string UpdatedAt { get; set; }

        public string CreatedAt { get; set; }

        public bool IsStarted { get; set; }

        public bool IsCompleted { get; set; }

        public string ModStart { get; set; }

        public string ModEnd { get; set; }
    }
}
