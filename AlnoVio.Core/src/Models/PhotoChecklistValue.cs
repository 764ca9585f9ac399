using AlnoVio.Core.Resources;
using AlnoVio.Core.Services;

namespace AlnoVio.Core.Models
{
    /// <summary>
    /// A photo answer: the file at PhotoPath. Always in spec; a PhotoPath of "USERSELECTEDNA" is
    /// N/A.
    /// </summary>
    public class PhotoChecklistValue : ChecklistValueBase
    {
        public PhotoChecklistValue(string photoPath, string raw) : base(raw)
        {
            PhotoPath = photoPath;
        }

        public string PhotoPath { get; }

        public override bool IsInputNA => PhotoPath == SettingsKeys.SerializedNa || IsSerializedNa(RawValue);

        public override InSpecStatus IsInSpec => InSpecStatus.InSpec;

        public override string SerializedValue => RawValue ?? PhotoPath;

        public override string DisplayValue => IsInputNA ? AppResources.DataEntryNA : null;
    }
}
