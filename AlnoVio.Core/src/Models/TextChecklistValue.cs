using AlnoVio.Core.Resources;
using AlnoVio.Core.Services;

namespace AlnoVio.Core.Models
{
    /// <summary>
    /// Free text answer; it has no limits, so it is always in spec.
    /// </summary>
    public class TextChecklistValue : ChecklistValueBase
    {
        public TextChecklistValue(string raw) : base(raw)
        {
            Value = raw;
        }

        public string Value { get; set; }

        public override bool IsInputNA => Value == SettingsKeys.SerializedNa;

        public override InSpecStatus IsInSpec => InSpecStatus.InSpec;

        public override string SerializedValue => Value;

        public override string DisplayValue => IsInputNA ? AppResources.DataEntryNA : Value;
    }
}
