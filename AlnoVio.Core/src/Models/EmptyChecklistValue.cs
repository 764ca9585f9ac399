namespace AlnoVio.Core.Models
{
    /// <summary>
    /// The value of an item type that takes no answer here.
    /// </summary>
    public class EmptyChecklistValue : ChecklistValueBase
    {
        public EmptyChecklistValue() : base(null)
        {
        }

        public override bool IsInputNA => false;

        public override InSpecStatus IsInSpec => InSpecStatus.InSpec;

        public override string SerializedValue => null;

        public override string DisplayValue => null;
    }
}
