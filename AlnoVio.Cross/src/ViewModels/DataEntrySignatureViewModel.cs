/*
 * Handles a signature checklist entry. Init copies the item's stored image path into PhotoPath and
 * shows it. Validity depends only on that PhotoPath. Save is driven by SignaturePath, which is set
 * from outside this class: when it is non-empty, it becomes the PhotoPath of a new
 * SignatureChecklistValue handed to the wizard.
 */
using AlnoVio.Core.Models;
using AlnoVio.Core.Services;
using System.Threading.Tasks;

namespace AlnoVio.Cross.ViewModels
{
    public class DataEntrySignatureViewModel : DataEntryViewModel<SignatureChecklistValue>
    {
        private readonly ITimeService _timeService;
        bool CanTakePhoto
        {
            get { return true; }
        }

        private string _signaturePath;

        /// <summary>
        /// Plain auto-style property with no change notification; Save is the only place in this
        /// class that reads it.
        /// </summary>
        public string SignaturePath
        {
            get { return _signaturePath; }
            set { _signaturePath = value; }
        }

        public DataEntrySignatureViewModel(ITimeService timeService, IFileSystemService fileSystemService)
        {
            _timeService = timeService;
            _fileSystemService = fileSystemService;
        }


        public override void Init(ChecklistItem item)
        {
            base.Init(item);
            PhotoPath = ChecklistItem.PhotoPath;
            Show(PhotoPath);
        }



        public void Show(string path)
        {
            // As in the photo entry, the argument replaces PhotoPath only when PhotoPath already
            // holds a value.
            if (!string.IsNullOrEmpty(PhotoPath))
            {
                PhotoPath = path;
            }

            OnPropertyChanged(nameof(PhotoPath));
            Show();
        }


        public override bool IsValid
        {
            get
            {
                return !string.IsNullOrEmpty(PhotoPath);
            }
        }

        protected override async Task Save()
        {
            // With an empty SignaturePath nothing is saved and Save returns without error.
            if (!string.IsNullOrEmpty(SignaturePath) || SignaturePath == "USERSELECTEDNA")
            {
                Logging.Logger.Info("Saving image...");
                PhotoPath = SignaturePath;
                DataValue = new SignatureChecklistValue(PhotoPath, null);
                // ConfigureAwait(true) resumes on the captured context after the wizard saves.
                await Wizard.Save(DataValue).ConfigureAwait(true);
            }
        }
    }
}
