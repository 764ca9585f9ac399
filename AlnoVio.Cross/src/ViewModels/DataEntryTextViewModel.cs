/*
 * Collects free text for a checklist item. On Init, the N/A marker is cleared from UserInput so
 * the field starts empty. Any non-empty input is valid, and Save copies it into DataValue.Value
 * before passing the value to the wizard.
 */
using System.Threading.Tasks;
using AlnoVio.Core.Models;
using AlnoVio.Core.Services;

namespace AlnoVio.Cross.ViewModels
{
    public class DataEntryTextViewModel : DataEntryViewModel<TextChecklistValue>
    {
        public override void Init(ChecklistItem item)
        {
            base.Init(item);
            // Replacing the N/A marker with an empty string also makes IsValid false until the
            // user types something.
            if (UserInput == "USERSELECTEDNA")
                UserInput = "";
        }
        
        public DataEntryTextViewModel(IFileSystemService fileSystemService)
        {        
            _fileSystemService = fileSystemService;
        }

        public override bool IsValid
        {
            get
            {
                if (string.IsNullOrEmpty(UserInput))
                    return false;
                return true;
            }
        }

        protected override async Task Save()
        {
            // DataValue must already exist from base.Init, because only its Value is replaced
            // here.
            DataValue.Value = UserInput;
            await Wizard.Save(DataValue);
        }
    }
}
