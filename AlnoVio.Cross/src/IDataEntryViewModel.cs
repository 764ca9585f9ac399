#nullable enable

namespace AlnoVio.Cross
{
    using AlnoVio.Cross.ViewModels;
    using AlnoVio.Core.Models;
    using System.Threading.Tasks;

    /// <summary>
    /// Base data entry viewmodel interface.
    /// </summary>
    public interface IDataEntryViewModel
    {
        /// <summary>
        /// Hands the checklist item to the view model. The flags below are settable too, so Init is
        /// not the only place they change. CustomText is nullable, so there may be no custom text.
        /// </summary>
        void Init(ChecklistItem item);

        /// <summary>
        /// Gets or sets the C mate wizard.
        /// </summary>
        /// <value>The C mate wizard.</value>
        IWizardDelegate Wizard { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="T:AlnoVio.Cross.IDataEntryViewModel"/> can select.
        /// </summary>
        /// <value><c>true</c> if can select; otherwise, <c>false</c>.</value>
        bool CanSelectNa { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="T:AlnoVio.Cross.IDataEntryViewModel"/> can add a photo.
        /// </summary>
        /// <value><c>true</c> if can add photo; otherwise, <c>false</c>.</value>
        bool CanAddPhoto { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="T:AlnoVio.Cross.IDataEntryViewModel"/> can add text.
        /// </summary>
        /// <value><c>true</c> if can add text; otherwise, <c>false</c>.</value>
        bool CanAddText { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="T:AlnoVio.Cross.IDataEntryViewModel"/> has previous value.
        /// </summary>
        /// <value><c>true</c> if has previous value; otherwise, <c>false</c>.</value>
        bool HasPreviousValue { get; set; }

        /// <summary>
        /// Add text.
        /// </summary>
        Task Add_Text();

        /// <summary>
        /// Add photo.
        /// </summary>
        Task Add_Photo();

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="T:AlnoVio.Cross.IDataEntryViewModel"/> is prompting for text.
        /// </summary>
        /// <value><c>true</c> if is prompting for text; otherwise, <c>false</c>.</value>
        bool PromptingForText { get; set; }

        /// <summary>
        /// Gets or sets the custom text.
        /// </summary>
        /// <value>The custom text.</value>
        string? CustomText { get; set; }
    }
}
