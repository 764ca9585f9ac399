/*
 * Wraps one Checklist for binding on the selection page, deriving status, icon, timing texts and
 * progress from the checklist, its items and a clock shifted by a network time offset. Refresh,
 * run by the constructor, loads the items through IChecklistService and caches required and
 * optional totals, completed counts and the latest completion time in fields. The display
 * properties read only those fields and the Checklist object, and Touch raises change
 * notifications for them on the main thread. Status also asks the service, each time it is read,
 * whether a completed list still needs syncing.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using AlnoVio.Core;
using AlnoVio.Core.Helpers;
using AlnoVio.Core.Models;
using AlnoVio.Core.Resources;
using AlnoVio.Core.Services;
using AlnoVio.Logging;

namespace AlnoVio.Cross.Presenters
{
    /// <summary>
    /// Binding presenter for one checklist row of the selection page. Counts and times are read
    /// from the checklist's items on Refresh.
    /// </summary>
    public class ChecklistPresenter : INotifyPropertyChanged
    {
        readonly IChecklistService _checklistService;

        /// <summary>
        /// Cached by Refresh; they keep their last values, zero before any successful Refresh, when
        /// the item lookup returns null.
        /// </summary>
        int _requiredCount;
        int _requiredCompletedCount;
        int _optionalCount;
        int _optionalCompletedCount;
        DateTime? _lastEntered;

        TimeSpan NetworkTimeOffset { get; set; }
        /// <summary>
        /// Device time plus the offset, so IsActive and IsPast follow the network clock rather than
        /// the device clock.
        /// </summary>
        DateTime NetworkTime => TimeHelper.Now + NetworkTimeOffset;

        public Checklist Checklist { get; private set; }

        public int Id => Checklist.Id;

        public string Name => Checklist.Name;

        /// <summary>
        /// Category name the list is filed under; lists without one go under "Uncategorized".
        /// </summary>
        public string Category => string.IsNullOrWhiteSpace(Checklist.FilterCategory) ? AppResources.UncategorizedChecklist : Checklist.FilterCategory;

        public bool IsActive => Checklist.IsActive(NetworkTime);

        public ChecklistStatus Status
        {
            get
            {
                if (Checklist.IsCompleted)
                {
                    // A completed list shows as Completed while the service reports it still needs
                    // syncing, and as CompletedAndSynced once it does not.
                    return _checklistService.IsChecklistSyncNeeded(Checklist.Id, false) ? ChecklistStatus.Completed : ChecklistStatus.CompletedAndSynced;
                }
                // Order matters: a completed list is never Missed, while a past list is Missed
                // even when it was partly done.
                if (Checklist.IsPast(NetworkTime))
                {
                    return ChecklistStatus.Missed;
                }
                if (Checklist.IsStarted)
                {
                    return ChecklistStatus.Partial;
                }
                return ChecklistStatus.New;
            }
        }

        /// <summary>
        /// Material icon glyph: a tick in a circle for a completed list, a cancel sign for a missed
        /// one, a pencil for one in progress, nothing for a new list.
        /// </summary>
        public string StatusIcon
        {
            get
            {
                switch (Status)
                {
                    case ChecklistStatus.Completed:
                    case ChecklistStatus.CompletedAndSynced:
                        return "\uE86C";
                    case ChecklistStatus.Missed:
                        return "\uE5C9";
                    case ChecklistStatus.Partial:
                        return "\uE3C9";
                    default:
                        return string.Empty;
                }
            }
        }

        /// <summary>
        /// When the list was completed, or by when it is due.
        /// </summary>
        public string CompletionText
        {
            get
            {
                if (Checklist.IsCompleted && Checklist.CompletedDateTime.HasValue)
                {
                    // Only the time of day ("t") is shown for the completion, whereas the due date
                    // below uses "g", date plus short time.
                    return $"{AppResources.ChecklistCompletedAt} {Checklist.CompletedDateTime.Value:t}";
                }
                var due = Checklist.DueDate;
                return due.HasValue ? $"{AppResources.ChecklistPresenterCompleteBy} {due.Value:g}" : string.Empty;
            }
        }

        public string LastEnteredText => _lastEntered.HasValue ? $"{AppResources.ChecklistEnteredAt} {_lastEntered.Value:t}" : string.Empty;

        /// <summary>
        /// Both summaries are empty when the list has no items of that kind; e.g. 2 of 5 required
        /// items done gives the localized label followed by ": 2/5".
        /// </summary>
        public string RequiredSummary => _requiredCount > 0 ? $"{AppResources.Required}: {_requiredCompletedCount}/{_requiredCount}" : string.Empty;

        public string OptionalSummary => _optionalCount > 0 ? $"{_optionalCompletedCount}/{_optionalCount}" : string.Empty;

        /// <summary>
        /// Share of required items done, 0 to 100; a list without required items counts its
        /// optional ones instead.
        /// </summary>
        public int RequiredProgressPercentage
        {
            get
            {
                if (_requiredCount > 0)
                {
                    // Truncated toward zero, not rounded: 2 of 3 gives 66.67, shown as 66.
                    return (int)((double)_requiredCompletedCount / _requiredCount * 100);
                }
                return _optionalCount > 0 ? (int)((double)_optionalCompletedCount / _optionalCount * 100) : 0;
            }
        }

        public ChecklistPresenter(Checklist checklist, IChecklistService checklistService, TimeSpan networkTimeOffset)
        {
            Checklist = checklist;
            _checklistService = checklistService;
            Refresh(networkTimeOffset);
        }

        /// <summary>
        /// Recounts the items; a null offset keeps the previous one.
        /// </summary>
        public void Refresh(TimeSpan? networkTimeOffset = null)
        {
            if (networkTimeOffset.HasValue)
            {
                NetworkTimeOffset = networkTimeOffset.Value;
            }

            // A null item list leaves the cached counts as they were and skips Touch, so the row
            // keeps its previous figures without notifying.
            var items = _checklistService.GetChecklistItems(Checklist.Id)?.ToList();
            if (items == null)
            {
                Logger.Warn($"Unable to refresh checklist presenter {Checklist.Id} - no items.");
                return;
            }

            _requiredCount = items.Count(i => i.Required);
            _requiredCompletedCount = items.Count(i => i.Required && i.IsCompleted);
            _optionalCount = items.Count(i => !i.Required);
            _optionalCompletedCount = items.Count(i => !i.Required && i.IsCompleted);
            // Latest completion time among completed items; Max over nullable values gives null
            // when no item qualifies, which leaves LastEnteredText empty.
            _lastEntered = items.Where(i => i.IsCompleted && i.CompletedDateTime.HasValue).Select(i => i.CompletedDateTime).Max();

            Touch();
        }

        public void Touch()
        {
            // Id and Category are not notified; they change only with Checklist, which Refresh
            // never replaces.
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(IsActive));
            OnPropertyChanged(nameof(Status));
            OnPropertyChanged(nameof(StatusIcon));
            OnPropertyChanged(nameof(CompletionText));
            OnPropertyChanged(nameof(LastEnteredText));
            OnPropertyChanged(nameof(RequiredSummary));
            OnPropertyChanged(nameof(OptionalSummary));
            OnPropertyChanged(nameof(RequiredProgressPercentage));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Posted to the main thread; skipped when there are no subscribers.
            if (PropertyChanged != null && propertyName != null)
            {
                App.RunOnMainThread(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)));
            }
        }
    }
}
