/*
 * Stored row holding a database version number and its install date.
 */
using System;

namespace AlnoVio.Core.Data
{
    public class DatabaseVersionInfo : EntityBase
    {
        public int Version { get; set; }
        public DateTime VersionInstallDate { get; set; }
    }
}
