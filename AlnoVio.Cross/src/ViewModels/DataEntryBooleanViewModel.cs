/*
 * Drives a yes/no checklist entry. Init runs the base setup, then sets two mutually exclusive
 * polarity flags from the item's IsBooleanReversed. After that it raises change notifications for
 * the image and layout-dependent properties before showing the view. The answer counts as valid
 * only once a value has been chosen, and Save hands it to the wizard when one is attached.
 */
using System.Threading.Tasks;
using AlnoVio.Core.Data;
using AlnoVio.Core.Models;
using AlnoVio.Core.Resources;
using AlnoVio.Core.Services;
using AlnoVio.Cross.Services;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace AlnoVio.Cross.ViewModels
{
    public class DataEntryBooleanViewModel : DataEntryViewModel<BooleanChecklistValue>
    {
        bool _canSelectNa;
        /// <summary>
        /// Overridden with a backing field so that setting it raises a change notification for
        /// bindings.
        /// </summary>
        public override bool CanSelectNa
        {
            get { return _canSelectNa; }
            set
            {
                _canSelectNa = value;
                OnPropertyChanged(nameof(CanSelectNa));
            }
        }

        bool _isBoolMatter;
        /// <summary>
        /// True for normal polarity; IsBoolAntiMatter is its opposite, and GetBooleanPolarity
        /// always sets one true and the other false.
        /// </summary>
        public bool IsBoolMatter
        {
            get { return _isBoolMatter; }
            set
            {
                _isBoolMatter = value;
                OnPropertyChanged(nameof(IsBoolMatter));
            }
        }

        bool _isBoolAntiMatter;
        public bool IsBoolAntiMatter
        {
            get { return _isBoolAntiMatter; }
            set
            {
                _isBoolAntiMatter = value;
                OnPropertyChanged(nameof(IsBoolAntiMatter));
            }
        }
        public LayoutOptions CaptionVerticalOptions
        {
            get
            {
                // With an image the caption sits at the top; without one it fills the available
                // space.
                return HasImage ? LayoutOptions.Start : LayoutOptions.FillAndExpand;
            }
        }

        public bool HasValue { get; set; } = true;

        public DataEntryBooleanViewModel(IFileSystemService fileSystemService)
        {       
            _fileSystemService = fileSystemService;
        }

        public override void Init(ChecklistItem item)
        {
            // The base Init must run first so that the image and caption state exist before Update
            // re-raises the properties derived from them.
            base.Init(item);
            GetBooleanPolarity(item);
        }

        /// <summary>
        /// Raises notifications for the derived properties (image path, caption row span, caption
        /// alignment, both polarity flags), then calls Show.
        /// </summary>
        void Update()
        {
            OnPropertyChanged(nameof(ImagePath));
            OnPropertyChanged(nameof(CaptionContainerRowSpan));
            OnPropertyChanged(nameof(CaptionVerticalOptions));
            OnPropertyChanged(nameof(IsBoolMatter));
            OnPropertyChanged(nameof(IsBoolAntiMatter));
            Show();
        }


        void GetBooleanPolarity(ChecklistItem item)
        {
            // Reversed items show the inverted wording, for example a "no" meaning compliant.
            if (item.IsBooleanReversed)
            {
                IsBoolAntiMatter = true;
                IsBoolMatter = false;
            }
            else
            {
                IsBoolAntiMatter = false;
                IsBoolMatter = true;
            }
            Update();
        }


        public override bool IsValid
        {
            get
            {
                if (DataValue == null)
                    return false;

                // Value is nullable, so a DataValue that exists but has no answer yet is still
                // invalid.
                if (!DataValue.Value.HasValue)
                    return false;

                return true;
            }
        }




        protected override async Task Save()
        {
            if (Wizard != null)
                await Wizard.Save(DataValue);
        }    
    }
}
