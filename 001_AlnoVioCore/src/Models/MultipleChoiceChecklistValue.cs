using AlnoVio.Core.Resources;
using AlnoVio.Core.Services;

namespace AlnoVio.Core.Models
{
    /// <summary>
    /// The name of the chosen option; any choice is in spec.
    /// </summary>
    public class MultipleChoiceChecklistValue : ChecklistValueBase
    {
        public MultipleChoiceChecklistValue(string raw) : base(raw)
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
