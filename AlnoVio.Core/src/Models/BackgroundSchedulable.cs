/*
 * Stored schedulable record holding notification text, account tokens and an optional trigger
 * date.
 */
using AlnoVio.Core.Data;
using System;
using SQLite;
using AlnoVio.Core.Resources;

namespace AlnoVio.Core.Models
{
    /// <summary>
    /// Generically identify an alert/schedule object that needs to be set in the native OS schedule
    /// </summary>
    public class BackgroundSchedulable : ISchedulable
    {
        public int Id { get; set; }

        public string Type => nameof(BackgroundSchedulable);
        /// <summary>
        /// Id 5 gives "BackgroundSchedulable:5"; Type and Identifier are computed, not set.
        /// </summary>
        public string Identifier => $"{nameof(BackgroundSchedulable)}:{Id}";
        /// <summary>
        /// Only a record with a trigger date counts as schedulable.
        /// </summary>
        public bool IsSchedulable => TriggerDate.HasValue;
        public DateTime? TriggerDate { get; set; }
        public string Title { get; set; }
        public string SubTitle { get; set; }
        public string Body { get; set; }
        public string AuthToken { get; set; }
        public string RefreshToken { get; set; }
        public string InviteCode { get; set; }
        public string AccountName { get; set; }
        /// <summary>
        /// Ignore keeps ProductType out of the SQLite table.
        /// </summary>
        [Ignore]
        public string ProductType { get; set; }
    }
}
