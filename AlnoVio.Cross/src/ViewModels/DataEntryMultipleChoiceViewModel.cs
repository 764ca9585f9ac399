/*
 * Presents a multiple-choice checklist item. Init runs the base setup and then refills the Options
 * collection with the choices the checklist service returns for the item's Id. An answer is valid
 * once DataValue holds a non-empty selected value, and Save passes that value to the wizard.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using AlnoVio.Core.Models;
using AlnoVio.Core.Services;

namespace AlnoVio.Cross.ViewModels
{
    public class DataEntryMultipleChoiceViewModel : DataEntryViewModel<MultipleChoiceChecklistValue>
    {
        private readonly IChecklistService _checklistService;

        bool _canSelectNa;
        public override bool CanSelectNa
        {
            get { return _canSelectNa; }
            set
            {
                _canSelectNa = value;
                OnPropertyChanged(nameof(CanSelectNa));
            }
        }


        /// <summary>
        /// The same collection instance is reused across Init calls, so bound views keep observing
        /// it.
        /// </summary>
        public ObservableCollection<MultipleChoiceOption> Options { get; set; } = new ObservableCollection<MultipleChoiceOption>();

        public DataEntryMultipleChoiceViewModel(IChecklistService checklistService, IFileSystemService fileSystemService)
        {         
            _fileSystemService = fileSystemService;
            _checklistService = checklistService;
        }

        public override void Init(ChecklistItem item)
        {
            base.Init(item);

            // ChecklistItem is read here and must already be set by base.Init.
            var options = _checklistService.GetMultipleChoiceOptions(ChecklistItem.Id);
            // Clearing before adding keeps options from a previously shown item out of the list.
            Options.Clear();

            foreach(var option in options)
            {
                Options.Add(option);
            }

            Show();
        }

        public override bool IsValid
        {
            get
            {
                if (DataValue == null)
                    return false;

                if (string.IsNullOrEmpty(DataValue.Value))
                    return false;

                return true;
            }
        }

        protected override async Task Save()
        {
            // Unlike the other entry types, this does not check Wizard for null before saving.
            await Wizard.Save(DataValue);
        }
    }
}
