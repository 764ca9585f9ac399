/*
 * Lists one assessment category's progress for binding and keeps it current. Counts come from the
 * assessment service on every read, not from cached fields. Refresh, which the constructor calls,
 * swaps in a fresh category from the service. It then recomputes the progress percentage and
 * raises change notifications for the derived properties. OnPropertyChanged raises every
 * notification on the main thread, so data-layer code can call Refresh.
 */
using AlnoVio.Core;
using System;
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.CompilerServices;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Services;
using AlnoVio.Logging;
using AlnoVio.Core.Resources;

namespace AlnoVio.Cross.Presenters
{
    public class AssessmentCategoryPresenter : INotifyPropertyChanged
    {
        #region Services

        IAssessmentService AssessmentService;
        readonly ISystemTimeService _systemTimeService;
        #endregion

        #region DataMembers
       /// <summary>
       /// Backing store for RequiredProgressPercentage, a whole number from 0 to 100 that only
       /// Refresh sets.
       /// </summary>
       int _requiredProgressPercentage;
        #endregion

        #region Properties
        TimeSpan NetworkTimeOffset { get; set; }
        DateTime NetworkTime
        {
            get
            {
                return Core.Helpers.TimeHelper.Now + NetworkTimeOffset;
            }
        }

        #endregion

        #region DataMembers

        private Core.Models.Assessment.Assessment Assessment { get; set; }
        public string AssessmentStringId { get; set; }
        public string OrgStringId { get; set; }
        public Core.Models.Assessment.AssessmentCategory Category { get; set; }

        #endregion

        #region Properties
        public int AssessmentId
        {
            get { return Assessment.Id; }
        }

        public string Name
        {
            // When Category is null this yields "() " rather than throwing, because both parts are
            // null-conditional.
            get { return "(" + Category?.Abbreviation + ") " + Category?.Text; }
        }
        public string PriorityText
        {
            get { return Category?.PriorityText ?? ""; }
        }

        #endregion

        #region Constructor
        /// <summary>
        /// AssessmentService must be assigned before Refresh runs, since Refresh queries it
        /// straight away. A null assessment leaves AssessmentStringId null; only AssessmentId
        /// dereferences Assessment directly.
        /// </summary>
        public AssessmentCategoryPresenter(Core.Models.Assessment.Assessment assessment, string orgStringId, Core.Models.Assessment.AssessmentCategory category, IAssessmentService assessmentService, TimeSpan networkTimeOffset)
        {
            Assessment = assessment;
            OrgStringId = orgStringId;
            Category = category;
            AssessmentStringId = assessment?.AssessmentStringId;
            AssessmentService = assessmentService;
            Refresh();
        }

        #endregion

        public AssessmentStatus Status
        {
            get
            {
                // Each read of Status makes one or two service calls, one for CompletedCount and
                // one for ItemCount when c is not zero. Zero completed is checked first, so a
                // category with no items (0 of 0) reports NotStarted rather than Complete.
                int c = CompletedCount;
                if (c == 0)
                {
                    return AssessmentStatus.NotStarted;
                }
                else if (c == ItemCount)
                {
                    return AssessmentStatus.Complete;
                }
                else if (c > 0)
                {
                    return AssessmentStatus.InProgress;
                }

                // Only a negative completed count can reach this line; it is treated as not
                // started.
                return AssessmentStatus.NotStarted;
            }
        }

        #region Load Fresh Data 

        public int ItemCount
        {
            get
            {
                // This is not cached: every read goes to the service, and so do Status and
                // OptionalSummary, which read it indirectly.
                return AssessmentService.GetAssessmentItemCountByCategory(AssessmentStringId, Category?.CategoryId);
            }
        }

        public int CompletedCount
        { 
            get
            {
                // Completion is counted per organisation as well as per assessment and category,
                // so the same category can show different progress for different OrgStringId
                // values.
                return AssessmentService.GetAssessmentCompletedCountByCategory(AssessmentStringId, OrgStringId, Category?.CategoryId);
            }
        }

        public string OptionalSummary
        {
            get
            {
                var summary = string.Empty;
                // With no items the summary stays empty instead of showing "0 of 0"; otherwise the
                // resource format takes the completed count as {0} and the total as {1}.
                if (ItemCount > 0)
                {
                    summary = string.Format(AppResources.AssessmentCategoryCompletedText, CompletedCount, ItemCount);
                }
                return summary;
            }
        }
        
        public int RequiredProgressPercentage
        {
            get
            {
                return _requiredProgressPercentage;
            }
            set
            {
                _requiredProgressPercentage = value;
                OnPropertyChanged("RequiredProgressPercentage");
            }
        }
        #endregion

        #region CollectionMethods
        /// <summary>
        /// Leaves the presenter unchanged and only logs a warning when either the current or the
        /// reloaded category is null. The percentage and the notifications are raised only after a
        /// successful reload.
        /// </summary>
        public void Refresh()
        {
            if (Category == null)
            {
                Logger.Warn("Unable to refresh Category in presenter - NULL value.");
                return;
            }
            var category = AssessmentService.GetAssessmentCategory(AssessmentStringId, Category.CategoryId);
            if (category == null)
            {
                Logger.Warn("Unable to refresh Category in presenter - NULL value.");
                return;
            }

            // The category is replaced before the counts are read, so later reads use the reloaded
            // CategoryId.
            Category = category;

            var itemCount = ItemCount;
            // The percentage is computed in double and then truncated. For example, 3 of 8 gives
            // 37.5, which becomes 37. A zero item count is special-cased to 0 to avoid dividing by
            // zero.
            RequiredProgressPercentage = itemCount > 0 ? (int)(((double)CompletedCount) / ((double)itemCount) * 100) : 0;
            OnPropertyChanged("Status");
            OnPropertyChanged("OptionalSummary");
            OnPropertyChanged("Name");
            OnPropertyChanged("PriorityText");

        }
        #endregion

       #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Null names are dropped, so an event can't be raised with a null name to mean that
            // all properties changed.
            if (PropertyChanged != null && propertyName != null)
            {
                // The handler is checked again inside the marshalled lambda because subscribers
                // may detach before the main thread runs it.
                App.RunOnMainThread(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)));
            }
        }
        #endregion
    }
}
