/*
 * Wraps an assessment location for data binding, exposing its name, organization and a checklist
 * status derived from the location's completion status. The constructor stores the location and
 * service, then calls Refresh, which re-fetches the location by its organization and, if found,
 * calls Touch to fetch the status for this assessment id and organization. Each refresh raises
 * change notifications for the location status, the checklist status and the name, dispatched to
 * the main thread.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using AlnoVio.Core;
using AlnoVio.Core.Contracts;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Exceptions;
using AlnoVio.Core.Helpers;
using AlnoVio.Core.Models;
using AlnoVio.Core.Models.Assessment;
using AlnoVio.Logging;

namespace AlnoVio.Cross.Presenters
{
    public class AssessmentLocationPresenter : INotifyPropertyChanged
    {
        IAssessmentService AssessmentService;

        AssessmentCompletionStatus AssessmentCompletionStatus { get; set; }
        public AssessmentLocationStatus LocationStatus { get; set; }

        /// <summary>
        /// Both a missing status and an incomplete one map to NotStarted; only a status marked
        /// completed yields Completed.
        /// </summary>
        public ChecklistItemStatus Status
        {
            get
            {
                if (LocationStatus == null) return ChecklistItemStatus.NotStarted;
                if (!LocationStatus.Completed) return ChecklistItemStatus.NotStarted;
                return ChecklistItemStatus.Completed;
            }
        }

        private AssessmentLocation Location { get; set; }
        private TimeSpan NetworkTimeOffset { get; set; }
        private DateTime NetworkTime => TimeHelper.Now + NetworkTimeOffset;
        public int Id => Location.Id;
        public string AssessmentStringId { get; set; }
        public string Name => Location.OrganizationName;
        public string OrganizationString => Location.Organization;


        public AssessmentLocationPresenter(AssessmentLocation location, string assessmentStringId, IAssessmentService assessmentService, TimeSpan networkTimeOffset)
        {
            Location = location;
            AssessmentStringId = assessmentStringId;
            AssessmentService = assessmentService;
            Refresh(AssessmentService, networkTimeOffset);
        }

        /// <summary>
        /// The service parameter shadows the field, so the location lookup uses the passed service
        /// while Touch uses the stored one. A null offset keeps the previous offset.
        /// </summary>
        public void Refresh(IAssessmentService AssessmentService, TimeSpan? networkTimeOffset = null)
        {
            if (networkTimeOffset.HasValue)
            {
                this.NetworkTimeOffset = networkTimeOffset.Value;
            }

            // With no current location there is no organization to look up, so this returns before
            // any notification is raised.
            if (Location == null)
            {
                Logger.Warn("Unable to refresh Location in presenter - Location is NULL.");
                return;
            }

            this.Location = AssessmentService.GetLocation(Location.Organization);
            if (Location == null)
            {
                Logger.Warn("Refreshing Location presenter resulted in Assessment being set to NULL.");
            }
            else
            {
                Touch();
            }

            OnPropertyChanged(nameof(LocationStatus));
            OnPropertyChanged(nameof(Status));
            OnPropertyChanged(nameof(Name));
        }

        public void Touch()
        {
            // The null-conditional call leaves LocationStatus null when no service is stored,
            // which Status reports as NotStarted.
            LocationStatus = AssessmentService?.GetAssessmentLocationStatus(AssessmentStringId, OrganizationString);
            OnPropertyChanged(nameof(LocationStatus));
            OnPropertyChanged(nameof(Status));
            OnPropertyChanged(nameof(Name));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The handler is checked again inside the callback because subscribers may detach
            // before the main thread runs it.
            if (PropertyChanged != null && propertyName != null)
            {
                App.RunOnMainThread(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)));
            }
        }
    }
}
