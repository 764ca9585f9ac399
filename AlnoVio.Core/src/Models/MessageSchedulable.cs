using System;

namespace AlnoVio.Core.Models
{
    /// <summary>
    ///     A class that maps the application messages model to an interface that can
    ///     be scheduled for local notification delivery for reminders of messages.
    /// </summary>
    public class MessageSchedulable : ISchedulable
    {
        #region Interface Properties

        public int Id { get; set; }
        public string Type => "MessageSchedulable";
        /// <summary>
        /// Unique per message Id. This prefix keeps it apart from NotificationSchedulable
        /// identifiers that share the same number.
        /// </summary>
        public string Identifier => $"MessageSchedulable:{Id}";
        /// <summary>
        /// Only messages with a trigger date get a reminder. A null date means nothing is
        /// scheduled.
        /// </summary>
        public bool IsSchedulable => TriggerDate.HasValue;
        public DateTime? TriggerDate { get; set; }

        #endregion

        public string Title { get; set; }
        public string SubTitle { get; set; }
        public string Body { get; set; }
        public string ExternalMessageId { get; set; }

        /// <summary>
        /// Runtime-only value that is never persisted to SQLite.
        /// </summary>
        [SQLite.Ignore]
        public string ProductType { get; set; }
    }
}
