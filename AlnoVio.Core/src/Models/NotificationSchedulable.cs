using System;

namespace AlnoVio.Core.Models
{
    /// <summary>
    ///     A class that maps the application notification model to an interface that can
    ///     be scheduled for local notification delivery of a reminder.
    /// </summary>
    public class NotificationSchedulable : ISchedulable
    {
        #region Interface Properties

        public int Id { get; set; }
        public string Type => "NotificationSchedulable";
        /// <summary>
        /// Unique per notification Id. The prefix keeps it apart from MessageSchedulable
        /// identifiers with equal numbers.
        /// </summary>
        public string Identifier => $"NotificationSchedulable:{Id}";
        /// <summary>
        /// Only notifications with a trigger date can be scheduled. A null date means no reminder.
        /// </summary>
        public bool IsSchedulable => TriggerDate.HasValue;
        public DateTime? TriggerDate { get; set; }

        #endregion

        public string Title { get; set; }
        public string SubTitle { get; set; }
        public string Body { get; set; }
        public string AlertId { get; set; }

        /// <summary>
        /// Runtime-only value that is never persisted to SQLite.
        /// </summary>
        [SQLite.Ignore]
        public string ProductType { get; set; }
    }
}
