/*
 * Wraps one checklist item so a list row can bind to its name, required marker, recorded value,
 * spec state, completion time and status icon, each computed from the current item on every read.
 * Nothing is cached, so a new item or an edit to the same item shows only after Touch raises
 * change notifications, which are delivered on the main thread.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using AlnoVio.Core;
using AlnoVio.Core.Models;
using AlnoVio.Core.Resources;

namespace AlnoVio.Cross.Presenters
{
    /// <summary>
    /// Binding presenter for one checklist (or assessment) item row. Replacing ChecklistItem
    /// refreshes every bound value.
    /// </summary>
    public class ChecklistItemPresenter : INotifyPropertyChanged
    {
        ChecklistItem _checklistItem;

        public ChecklistItem ChecklistItem
        {
            get => _checklistItem;
            // Assigning raises every notification even when the same instance is assigned again,
            // which refreshes the row.
            set
            {
                _checklistItem = value;
                Touch();
            }
        }

        public ChecklistItemPresenter(ChecklistItem checklistItem)
        {
            // The field is set directly here, so no notifications fire while the row is being
            // built.
            _checklistItem = checklistItem;
        }

        public ChecklistItemStatus Status => ChecklistItem.Status;

        public string Name => ChecklistItem?.Name;

        public string RequiredText => ChecklistItem != null && ChecklistItem.Required ? " *" : string.Empty;

        /// <summary>
        /// The recorded value as shown in the list; empty until the item is completed.
        /// </summary>
        public string DisplayValue
        {
            get
            {
                if (ChecklistItem == null || !ChecklistItem.IsCompleted)
                {
                    return string.Empty;
                }
                if (ChecklistItem.Value == null)
                {
                    // A completed item with no value is asked to InitValue before it is read; if
                    // Value is still null the row shows empty text.
                    ChecklistItem.InitValue();
                }
                return ChecklistItem.Value?.DisplayValue ?? string.Empty;
            }
        }

        public InSpecStatus IsInSpec => ChecklistItem?.IsInSpec ?? default(InSpecStatus);

        /// <summary>
        /// The time is only exposed while the item is completed, so an open item shows no
        /// timestamp.
        /// </summary>
        public DateTime? CompletionTimeStamp => ChecklistItem?.IsCompleted == true ? ChecklistItem.CompletedDateTime : null;

        /// <summary>
        /// Material icon glyph: a tick in a circle for an item completed in spec, a cancel sign for
        /// one completed out of spec, nothing for an open item.
        /// </summary>
        public string StatusIcon
        {
            get
            {
                if (ChecklistItem == null || !ChecklistItem.IsCompleted)
                {
                    return string.Empty;
                }
                return ChecklistItem.CompleteInSpec ? "\uE86C" : "\uE5C9";
            }
        }

        public bool HasAddText => !string.IsNullOrEmpty(ChecklistItem?.AddText);

        public bool HasAddPhoto => !string.IsNullOrEmpty(ChecklistItem?.AddPhoto);

        /// <summary>
        /// Public so callers that edit the item in place can refresh the row; any new bound
        /// property has to be added here too.
        /// </summary>
        public void Touch()
        {
            OnPropertyChanged(nameof(ChecklistItem));
            OnPropertyChanged(nameof(Status));
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(RequiredText));
            OnPropertyChanged(nameof(DisplayValue));
            OnPropertyChanged(nameof(IsInSpec));
            OnPropertyChanged(nameof(CompletionTimeStamp));
            OnPropertyChanged(nameof(StatusIcon));
            OnPropertyChanged(nameof(HasAddText));
            OnPropertyChanged(nameof(HasAddPhoto));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            if (PropertyChanged != null && propertyName != null)
            {
                // Each notification goes through App.RunOnMainThread, and PropertyChanged is read
                // again when it runs, so a handler removed in between is not called.
                App.RunOnMainThread(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)));
            }
        }
    }
}
