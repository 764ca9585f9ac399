/*
 * Stores one image attached to a task, with its local path, storage key, extension, ETag and
 * timestamps. Boolean flags mark whether it is to be updated, downloaded, uploaded or deleted.
 */
using AlnoVio.Core.Data;
using Newtonsoft.Json;
using SQLite;
using System;

namespace AlnoVio.Core.Models
{
    public class TaskImage : EntityBase
    {
        /// <summary>
        /// The lookup columns are indexed but not unique, so one task can have many images.
        /// </summary>
        [Indexed(Unique = false)]
        public int TaskDefinitionId { get; set; }

        [Indexed(Unique = false)]
        public string ExternalTaskId { get; set; }

        [Indexed(Unique = false)]
        public string ExternalImageId { get; set; }

        public string LocalImagePath { get; set; }

        [Indexed(Unique = false)]
        public string S3Key { get; set; }

        public string Extension { get; set; }

        public string ETag { get; set; }

        public DateTime CreatedAt { get; set; }

        public DateTime UpdatedAt { get; set; }

        public bool IsUpdate { get; set; }

        public bool IsDownloaded { get; set; }    

        public bool IsUploaded { get; set; }

        public bool IsDelete { get; set; }

        /// <summary>
        /// Marks whether the image belongs to a task entry rather than to a task definition.
        /// </summary>
        public bool IsTaskEntry { get;set; }

   
    }
}
