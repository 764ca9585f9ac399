namespace AlnoVio.Core.Models
{
    /// <summary>
    /// The name of the chosen option; stored, shown and judged as a text answer, so any choice is in spec.
    /// </summary>
    public class MultipleChoiceChecklistValue : TextChecklistValue
    {
        public MultipleChoiceChecklistValue(string raw) : base(raw)
        {
        }
    }
}
