/*
 * Database migration version 2 that seeds English ("en") localized rows from existing definition
 * names and descriptions. Each of the three local tables is filled only while it is empty, so a
 * second run leaves tables that already have rows alone. Checklist names come from checklist
 * definitions, and item names and item descriptions both come from item definitions. Definitions
 * whose source field is null are skipped, and the whole body runs on a thread-pool task.
 */
using AlnoVio.Core;
using AlnoVio.Core.Data;
using AlnoVio.Core.Models;
using AlnoVio.Cross;
using AlnoVio.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace AlnoVio.Cross.Migration
{
    /// <summary>
    /// Adds language support to the definitions.
    /// </summary>
    /// <remarks>
    /// This migration will not work if the definitions are empty in the database.
    /// </remarks>
    public class Migration_002 : IMigrationAction
    {
        private readonly IRensaZaDatabase _db;

        public Migration_002(IRensaZaDatabase db)
        {
            _db = db;
        }

        public int Version => 2;

        public string Description => "Update language support";

        public Task RunMigration() =>
            Task.Run(() =>
            {
                // A count of zero is the guard that makes this step repeatable; a table with even
                // one row is skipped entirely.
                if (_db.LocalChecklistNames.Count() == 0)
                {
                    var checklistNames = _db.ChecklistDefinitions.Get(l => l.Name != null);
                    // Each named definition yields one row pointing back by Id; for example,
                    // definition 5 named "Daily" gives (5, "en", "Daily").
                    var localChecklistNames = checklistNames.Select(l => new LocalChecklistName
                    {
                        ChecklistDefinitionId = l.Id,
                        Locale = "en",
                        Value = l.Name
                    }).ToList();
                    // Only this call runs in its own transaction; the item names and descriptions
                    // below do not.
                    _db.LocalChecklistNames.UpsertAll(localChecklistNames, runInTransaction: true);
                }

                if (_db.LocalChecklistItemNames.Count() == 0)
                {
                    var checklistItemNames = _db.ChecklistItemDefinitions.Get(i => i.Name != null);
                    var localChecklistItemNames = checklistItemNames.Select(i => new LocalChecklistItemName
                    {
                        ChecklistItemDefinitionId = i.Id,
                        Locale = "en",
                        Value = i.Name
                    }).ToList();
                    _db.LocalChecklistItemNames.UpsertAll(localChecklistItemNames, false);
                }

                if (_db.LocalChecklistItemDescriptions.Count() == 0)
                {
                    // Descriptions are queried separately from names, so an item with a
                    // description but no name still gets a description row.
                    var checklistItemDescriptions = _db.ChecklistItemDefinitions.Get(i => i.Description != null);
                    var localChecklistItemDescriptions = checklistItemDescriptions.Select(i => new LocalChecklistItemDescription
                    {
                        ChecklistItemDefinitionId = i.Id,
                        Locale = "en",
                        Value = i.Description
                    }).ToList();
                    _db.LocalChecklistItemDescriptions.UpsertAll(localChecklistItemDescriptions, false);
                }
            });
    }
}
