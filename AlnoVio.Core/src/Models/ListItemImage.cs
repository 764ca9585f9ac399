/*
 * Stores, as an SQLite row, one image file belonging to a list item, with its S3 key, type, ETag,
 * timestamps and three state flags.
 */
using System;
using AlnoVio.Core.Data;
using SQLite;

namespace AlnoVio.Core.Models
{
    public class ListItemImage : EntityBase
    {
        public int ListId { get; set; }

        public int ListItemId { get; set; }

        public string FileName { get; set; }

        /// <summary>
        /// The unique index rejects a second row with the same S3Key.
        /// </summary>
        [Indexed(Unique = true)]
        public string S3Key { get; set; }

        public string Extension { get; set; }

        public string ContentType { get; set; }

        public string ETag { get; set; }

        public DateTime CreatedAt { get; set; }

        public DateTime UpdatedAt { get; set; }

        public bool IsUpdate { get; set; }

        public bool IsDownloaded { get; set; }

        public bool IsDelete { get; set; }
    }
}
