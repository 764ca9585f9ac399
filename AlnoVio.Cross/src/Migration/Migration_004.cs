/*
 * Migration version 4 sets ResendScheduled to false on every stored checklist item entry and
 * writes each entry back.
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
    /// This migration updates the checklist item entries to have
    /// a <see cref="ChecklistItemEntry.ResendScheduled"/> flag.
    /// </summary>
    public class Migration_004 : IMigrationAction
    {
        private readonly IRensaZaDatabase _db;

        public Migration_004(IRensaZaDatabase db)
        {
            _db = db;
        }

        public int Version => 4;

        public string Description => "Add Resend Flag";

        /// <summary>
        /// Declared async with no await, so the work runs synchronously on the caller's thread and
        /// a completed task is returned.
        /// </summary>
        public async Task RunMigration()
        {
            var entries = _db.ChecklistItemEntries.GetAll();
            if (!entries.Any())
            {
                return;
            }
            // Each entry is upserted on its own, one write per entry.
            foreach (var entry in entries)
            {
                entry.ResendScheduled = false;
                _db.ChecklistItemEntries.Upsert(entry);
            }
        }
    }
}
