using System;

namespace AlnoVio.Core.Services
{
    /// <summary>
    /// Sync state kept by the data layer; the last successful full sync is stored in settings
    /// under the name of LastSyncDateTime.
    /// </summary>
    public interface IDataService
    {
        DateTime? LastSyncDateTime { get; }
    }
}
