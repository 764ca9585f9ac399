/*
 * Declares a cache that saves customer info, checklist definitions and timed log definitions as
 * raw strings. It returns them as typed HashableResult objects and can be cleared.
 */
using AlnoVio.Core.Services.ApiModels;
using AlnoVio.Core.Services.Responses;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlnoVio.Core.Services
{
    public interface IApiDataCache
    {
        Task Clear();
        Task SaveCustomerInfo(string info);
        Task<HashableResult<ApiCustomerInfo>> GetCustomerInfo();
        /// <summary>
        /// Save takes the raw string, while the matching Get returns the parsed response type
        /// wrapped in HashableResult.
        /// </summary>
        Task SaveChecklistDefinitions(string definitions);
        Task<HashableResult<ChecklistDefinitionsResponse>> GetChecklistDefinitions();

        Task SaveTimedLogDefinitions(string definitions);
        Task<HashableResult<IList<TimedLogDefinitionsResponse>>> GetTimedLogDefinitions();
    }
}
