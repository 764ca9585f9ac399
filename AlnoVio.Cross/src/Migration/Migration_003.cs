/*
 * Migration version 3 fetches checklist definitions, using the cached copy first and the API
 * otherwise, and keeps the items typed MultipleChoiceList. It writes that type, the items' options
 * and the options' local names into the local database. Server items are matched to local rows by
 * ExternalId. The migration is skipped when the options table already has rows or when no
 * multiple-choice items come back.
 */
using AlnoVio.Core;
using AlnoVio.Core.Data;
using AlnoVio.Core.Models;
using AlnoVio.Core.Services;
using AlnoVio.Cross;
using AlnoVio.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AlnoVio.Cross.Migration
{
    /// <summary>
    /// This migration updates the checklist item definitions to have
    /// <see cref="ChecklistItemType.MultipleChoiceList"/> type with the 
    /// appropriate <see cref="MultipleChoiceOption"/> objects.
    /// </summary>
    public class Migration_003 : IMigrationAction
    {
        private readonly IRensaZaDatabase _db;
        private readonly IApiDataCache _apiDataCache;
        private readonly IApiDataService _apiDataService;

        public Migration_003(
            IRensaZaDatabase db,
            IApiDataCache apiDataCache,
            IApiDataService apiDataService)
        {
            _db = db;
            _apiDataCache = apiDataCache;
            _apiDataService = apiDataService;
        }

        public int Version => 3;

        public string Description => "Add multiple choice options";

        public async Task RunMigration()
        {
            // Any existing option means this data is already present, so the whole migration is
            // skipped.
            if (_db.MultipleChoiceOptions.Count() > 0)
            {
                return;
            }

            var multipleChoiceItems = (await GetDefinitions())
                .SelectMany(d => d.Items).Where(i => i.Type == ChecklistItemType.MultipleChoiceList)
                .ToList();
            if (!multipleChoiceItems.Any())
            {
                return;
            }

            UpdateMultipleChoiceItems(multipleChoiceItems);
        }

        private async Task<IList<ChecklistDefinition>> GetDefinitions()
        {
            var cachedResult = await _apiDataCache.GetChecklistDefinitions();
            // A null cache result triggers the API call; otherwise the cached data is converted
            // into definitions.
            return cachedResult == null
                ? (await _apiDataService.GetChecklistDefinitions()).Data
                : cachedResult.Data.ToChecklistDefinitions();
        }

        private void UpdateMultipleChoiceItems(List<ChecklistItemDefinition> multipleChoiceItems)
        {
            var externalIds = multipleChoiceItems.Select(i => i.ExternalId).ToList();
            // One query fetches all matching local items, grouped by ExternalId so that no further
            // database calls are needed; the lookup yields an empty group for a missing key
            // instead of throwing.
            var itemDictionary = _db.ChecklistItemDefinitions.Get(i => externalIds.Contains(i.ExternalId)).ToLookup(i => i.ExternalId);
            foreach (var itemFromServer in multipleChoiceItems)
            {
                var itemInDb = itemDictionary[itemFromServer.ExternalId].FirstOrDefault();
                if (itemInDb == null)
                {
                    // Server items with no local counterpart are logged and skipped.
                    Logger.Warn($"Checklist with ID of ${itemFromServer.ExternalId} on the server was not found in the local DB");
                    continue;
                }
                UpdateMultipleChoiceItem(itemInDb, itemFromServer);
            }
        }

        private void UpdateMultipleChoiceItem(ChecklistItemDefinition itemInDb, ChecklistItemDefinition itemFromServer)
        {
            itemInDb.Type = ChecklistItemType.MultipleChoiceList;
            _db.ChecklistItemDefinitions.Upsert(itemInDb);
            // A null option list is treated as empty, so the item still gets its new type.
            foreach (var option in itemFromServer.MultipleChoiceOptions ?? new List<MultipleChoiceOption>())
            {
                // The option is re-pointed at the local item Id before the upsert; its local names
                // then take option.Id as it reads after that upsert.
                option.ChecklistItemDefinitionId = itemInDb.Id;
                _db.MultipleChoiceOptions.Upsert(option);
                foreach (var localName in option.LocalNames)
                {
                    localName.MultipleChoiceOptionId = option.Id;
                    _db.LocalMultipleChoiceNames.Upsert(localName);
                }
            }
        }
    }
}
