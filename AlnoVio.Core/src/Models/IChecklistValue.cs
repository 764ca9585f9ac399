/*
 * Declares a checklist answer: its stored and displayed text, an in-spec status, an N/A flag and
 * settable text and photo attachments.
 */
namespace AlnoVio.Core.Models
{
    public interface IChecklistValue
    {
        string SerializedValue { get; }
        string DisplayValue { get; }
        /// <summary>
        /// Nullable, so it can hold true, false or unknown.
        /// </summary>
        bool? HasPreviousValue { get; }
        InSpecStatus IsInSpec { get; }
        bool IsInputNA { get; }
        string AddTextBlob { get; set; }
        string AddPhotoId { get; set; }
    }
}
