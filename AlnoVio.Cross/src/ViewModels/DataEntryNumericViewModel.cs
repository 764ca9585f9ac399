/*
 * Takes a numeric reading for a checklist item. It builds a human-readable allowed-range line from
 * the item's optional minimum and maximum. Input is valid when it parses as a double in the
 * current culture. Save turns the text into the stored number, with a special marker for N/A.
 */
using System.Threading.Tasks;
using AlnoVio.Core.Models;
using AlnoVio.Core.Resources;
using AlnoVio.Core.Services;

namespace AlnoVio.Cross.ViewModels
{
    public class DataEntryNumericViewModel : DataEntryViewModel<NumericChecklistValue>
    {
        public string ValidRangeDescription
        {
            get
            {
                var line = string.Empty;

                // With neither limit set, only the placeholder is shown; otherwise a missing side
                // is filled with the placeholder, so min 2 and no max formats as "2" and the
                // placeholder.
                if (ChecklistItem?.MinimumAllowedValue == null && ChecklistItem?.MaximumAllowedValue == null)
                {
                    line = AppResources.MissingTempLimitPlaceholder;
                }
                else
                {
                    var missing = AppResources.MissingTempLimitPlaceholder;
                    // ToString on the nullable value uses the current culture, so a limit of 2.5
                    // may appear as "2,5".
                    var min = ChecklistItem.MinimumAllowedValue.HasValue ? ChecklistItem.MinimumAllowedValue.ToString() : null;
                    var max = ChecklistItem.MaximumAllowedValue.HasValue ? ChecklistItem.MaximumAllowedValue.ToString() : null;

                    min = min ?? missing;
                    line = string.Format(AppResources.AllowedValueRangeFormat, min, max ?? missing);
                }

                return line;
            }
        }

        public DataEntryNumericViewModel(IFileSystemService fileSystemService)
        {
            _fileSystemService = fileSystemService;
        }

        public override void Init(ChecklistItem item)
        {
            base.Init(item);
            OnPropertyChanged(nameof(ValidRangeDescription));
        }


        public override bool IsValid
        {
            get
            {
                if(string.IsNullOrEmpty(UserInput))
                    return false;


                // This is the default-style, current-culture parse, so thousands separators and
                // surrounding whitespace are accepted here.
                if(!double.TryParse(UserInput, out var temp))
                {
                    return false;
                }

                return true;
            }
        }

        protected override async Task Save()
        {
            // The N/A marker is saved as the fixed number shown rather than as null.
            if(UserInput == "USERSELECTEDNA"){
                DataValue.Value = 867530.9;
            }else if (!string.IsNullOrEmpty(UserInput) || !string.IsNullOrWhiteSpace(UserInput)){
                // double.Parse throws on text that TryParse in IsValid would reject, so this
                // branch expects input that has passed validation.
                DataValue.Value = double.Parse(UserInput);
            }else{
                DataValue.Value = null;
            }
                
            await Wizard.Save(DataValue);
        }
    }
}
