/*
 * Stores a localized text Value for a checklist category per Locale, indexed by category id.
 */
using AlnoVio.Core.Data;
using SQLite;

namespace AlnoVio.Core.Models
{
    public class LocalChecklistCategoryName : EntityBase, ILocalString
    {
        [Indexed]
        public string ChecklistCategoryId { get; set; }

        public string Locale { get; set; }

        public string Value { get; set; }
    }
}
