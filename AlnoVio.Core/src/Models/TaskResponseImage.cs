/*
 * Stores one image attached to a task response, linked by the response definition id, the task
 * definition id and the external response id. It keeps the file name, storage key, ETag and
 * timestamps, with flags for pending update, download, upload and delete.
 */
using AlnoVio.Core.Data;
using Newtonsoft.Json;
using SQLite;
using System;

namespace AlnoVio.Core.Models
{
    public class TaskResponseImage : EntityBase
    {
        /// <summary>
        /// The index columns are not unique, so one response can have many images.
        /// </summary>
        [Indexed(Unique = false)]
        public int TaskResponseDefinitionId { get; set; }

        [Indexed(Unique = false)]
        public int TaskDefinitionId { get; set; }

        [Indexed(Unique = false)]
        public string ExternalResponseId { get; set; }

        [Indexed(Unique = false)]
        public string ExternalImageId { get; set; }

        public string LocalImagePath { get; set; }

        public string FileName { get; set; }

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
        /// Marks whether the image belongs to a response entry rather than to a response
        /// definition.
        /// </summary>
        public bool IsTaskResponseEntry { get; set; } 

       }

}
