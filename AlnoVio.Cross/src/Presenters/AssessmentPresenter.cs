/*
 * Wraps one Assessment for data binding on the selection page. It derives the active state, status
 * and summary texts from the stored assessment and from a clock shifted by a network time offset.
 * The constructor stores the assessment and the service, then calls Refresh, which sets the
 * offset, reloads the assessment by id and raises change notifications through Touch. Every
 * notification is posted to the main thread, so bound views are updated there whichever thread
 * calls Refresh or Touch.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using AlnoVio.Core;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Helpers;
using AlnoVio.Core.Models.Assessment;
using AlnoVio.Core.Resources;
using AlnoVio.Logging;

namespace AlnoVio.Cross.Presenters
{
    /// <summary>
    /// Binding presenter for one assessment row of the selection page.
    /// </summary>
    public class AssessmentPresenter : INotifyPropertyChanged
    {
        readonly IAssessmentService _assessmentService;

        /// <summary>
        /// Difference between network time and the device clock; NetworkTime adds it to
        /// TimeHelper.Now, e.g. a device clock at 10:00 with an offset of +5 minutes gives 10:05.
        /// </summary>
        TimeSpan NetworkTimeOffset { get; set; }
        DateTime NetworkTime => TimeHelper.Now + NetworkTimeOffset;

        Assessment Assessment { get; set; }

        public int AssessmentId => Assessment.Id;

        public string AssessmentStringId => Assessment.AssessmentStringId;

        public string Name => Assessment.Name;

        public string PeriodText => Assessment.PeriodText;

        /// <summary>
        /// False also when the stored start or end date cannot be read.
        /// </summary>
        public bool IsActive
        {
            get
            {
                try
                {
                    // The period is judged against the offset-corrected time; a FormatException
                    // from it is caught below, so a badly stored date shows the row as inactive
                    // instead of throwing out of the getter.
                    return Assessment.IsActive(NetworkTime);
                }
                catch (FormatException)
                {
                    Logger.Warn($"Assessment {Assessment.AssessmentStringId} has an unreadable period ({Assessment.StartDate} - {Assessment.EndDate}).");
                    return false;
                }
            }
        }

        public ChecklistStatus Status
        {
            get
            {
                // Completed wins over started: a completed assessment is Completed even if
                // IsStarted is also true; otherwise started gives Partial and neither gives New.
                if (Assessment.IsCompleted)
                {
                    return ChecklistStatus.Completed;
                }
                return Assessment.IsStarted ? ChecklistStatus.Partial : ChecklistStatus.New;
            }
        }

        public string RequiredSummary => string.Format(AppResources.ProgressPercentageFormat, Assessment.ProgressPercentage);

        /// <summary>
        /// Empty until completed; then the completion time is shown in the current culture's
        /// general short date and time form ("g").
        /// </summary>
        public string OptionalSummary => Assessment.IsCompleted ? $"{AppResources.AssessmentCompletedAt} {Assessment.CompletedDateTime:g}" : string.Empty;

        public AssessmentPresenter(Assessment assessment, IAssessmentService assessmentService, TimeSpan networkTimeOffset)
        {
            Assessment = assessment;
            _assessmentService = assessmentService;
            Refresh(networkTimeOffset);
        }

        /// <summary>
        /// Reloads the assessment by id; a null result keeps the old one. A null offset keeps the
        /// previous one.
        /// </summary>
        public void Refresh(TimeSpan? networkTimeOffset = null)
        {
            if (networkTimeOffset.HasValue)
            {
                NetworkTimeOffset = networkTimeOffset.Value;
            }

            // The null-conditional call makes a missing service behave like a failed lookup,
            // leaving the current Assessment in place.
            var assessment = _assessmentService?.GetAssessment(Assessment.Id);
            if (assessment == null)
            {
                Logger.Warn("Unable to refresh Assessment in presenter - NULL value.");
            }
            else
            {
                Assessment = assessment;
            }
            // Notifies even when the reload failed, so a new offset still re-evaluates IsActive.
            Touch();
        }

        public void Touch()
        {
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(PeriodText));
            OnPropertyChanged(nameof(IsActive));
            OnPropertyChanged(nameof(Status));
            OnPropertyChanged(nameof(RequiredSummary));
            OnPropertyChanged(nameof(OptionalSummary));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Nothing is posted when no one listens; the handler is read again inside the posted
            // action because subscribers may leave before it runs.
            if (PropertyChanged != null && propertyName != null)
            {
                App.RunOnMainThread(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)));
            }
        }
    }
}
