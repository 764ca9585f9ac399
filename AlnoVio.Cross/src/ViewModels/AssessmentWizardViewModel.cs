/*
 * Steps the user one question at a time through the questions of one category of an assessment.
 * The string-based Init loads the assessment, the category's questions and the starting item from
 * the assessment service, then the int-based Init places SelectedItemIndex on the question with
 * the matching ID, or on the first. Save writes each answer through the service and either raises
 * OnPromptForCorrectiveAction or advances with MoveNext, which pops the page after the last
 * question. IsSaving, checked before and inside a lock, guards against saving twice, and Show
 * raises change notifications for the progress and current-item properties after each index
 * change.
 */
using AlnoVio.Core;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Data;
using AlnoVio.Core.Helpers;
using AlnoVio.Core.Models;
using AlnoVio.Core.Models.Assessment;
using AlnoVio.Core.Services;
using AlnoVio.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;



using static AlnoVio.Logging.Logger;

namespace AlnoVio.Cross.ViewModels
{

    public class AssessmentWizardViewModel : BaseViewModel<int>, IWizardDelegate
    {
        readonly ITimeService _timeService;
        readonly ILocalizationService _localizationService;
        readonly IDeviceInfoService _deviceInfoService;
        readonly IDialogService _dialogService;
        readonly IMaintenanceService _maintenanceService;
        readonly IAssessmentService _assessmentService;
        
        #region data for display

        /// <summary>
        /// Raised by Save when a saved value has an in-spec status and is not marked N/A.
        /// </summary>
        public event PromptForCorrectiveAction OnPromptForCorrectiveAction;

        public string OrgString { get; set; }

        public string ModStart { get; set; }

        public string AssessmentName => assessment?.Name;

        /// <summary>
        /// Zero-based; changed only by the int-based Init and by MoveNext.
        /// </summary>
        public int SelectedItemIndex { get; private set; }

        public string SelectedItemName => SelectedItem?.Name;

        public List<ChecklistItem> Questions { get; set; }
        #endregion

        #region data needed for submit
        public Assessment assessment { get; set; }

        public AssessmentCategory assessmentCategory { get; set; }

        public ChecklistItem AssessmentItem { get; set; }

        // An assessment's questions belong to no checklist.
        public Checklist Checklist => null;

        #endregion

        bool _isEnglish;
        string _englishSelectedItemName;
        /// <summary>
        /// Returns the question at SelectedItemIndex, or null before Questions is loaded.
        /// </summary>
        public ChecklistItem SelectedItem
        {
            get 
            {
                if(Questions != null & SelectedItemIndex >= 0)
                {
                    return Questions[SelectedItemIndex];
                }
                return null;
            }
        }

        /// <summary>
        /// One-based for display; for example, index 2 of 5 questions shows "3 / 5", and an empty
        /// or missing list shows an empty string.
        /// </summary>
        public string ProgressText
        {
            get 
            {
                if (Questions == null || !Questions.Any())
                {
                    return string.Empty;
                }
                return $"{1 + SelectedItemIndex} / {Questions.Count}";
            }
        }

        /// <summary>
        /// Passes the zero-based index and the question count to Calculate.Progress and truncates
        /// the result to int; 0 when there are no questions.
        /// </summary>
        public int ProgressPercentage
        {
            get
            {
                if (Questions == null || !Questions.Any())
                {
                    return 0;
                }
                return (int)Calculate.Progress(SelectedItemIndex, Questions.Count);
            }
        }

        public AssessmentWizardViewModel(ISettingsService settingsService, ITimeService timeService,
            ILocalizationService localizationService, IDeviceInfoService deviceInfoService, IDialogService dialogService, IMaintenanceService maintenanceService, 
            IAssessmentService assessmentService) : base(settingsService)
        {            

            _timeService = timeService;
            _localizationService = localizationService;
            _deviceInfoService = deviceInfoService;
            _dialogService = dialogService;
            _maintenanceService = maintenanceService;
            _assessmentService = assessmentService;
        }

        /// <summary>
        /// The assessment must be found first because its AssessmentStringId keys both later
        /// lookups; a null result would throw here.
        /// </summary>
        public void Init(string assessmentStringId, string categoryStringId, int assessmentItemId, string orgString, string modStart)
        {
            LogInfo(Logger.LogLocation.Both, $"Initializing assessment wizard with item {assessmentItemId}...", "system", "system", Logger.LogImportance.serious, Logger.CommandLineTool.Data, "", Logger.ActionTarget.Team, expectResponse: true);


            assessment = _assessmentService.GetAssessmentByString(assessmentStringId);

            Questions = _assessmentService.GetAssessmentItemsByCategory(orgString, assessment.AssessmentStringId, categoryStringId).ToList();

            AssessmentItem = _assessmentService.GetAssessmentItem(assessmentItemId, assessment.AssessmentStringId, orgString);

            this.OrgString = orgString;
            this.ModStart = modStart;
            Init(assessmentItemId);
        }




        /// <summary>
        /// A zero or negative ID, or one not found in Questions, leaves the first question
        /// selected; for example, ID 42 at position 3 gives index 3 and "4 / n".
        /// </summary>
        public override void Init(int assessmentItemId)
        {
            _englishSelectedItemName = AssessmentItem?.Name;

            var currentCulture = _localizationService.DataLocale;
            // Only "en" and "en-US" count as English; MoveNext uses this to decide whether to add
            // the English suffix to its log text.
            _isEnglish = currentCulture == "en" || currentCulture == "en-US";

            var action = $"Assessment item presented: {_englishSelectedItemName} (ID={AssessmentItem?.Id}) Type={AssessmentItem?.Type}";

            Logger.Info(action);

            SelectedItemIndex = 0;

            if (0 < assessmentItemId)
            {
                for (int i = 0; i < Questions.Count; i++)
                {
                    if (Questions[i].Id == assessmentItemId)
                    {
                        SelectedItemIndex = i;
                        _englishSelectedItemName = Questions[i].Name;
                        break;
                    }
                }
            }

            Show();
        }


        void Show()
        {
            OnPropertyChanged("ProgressPercentage");
            OnPropertyChanged("ProgressText");
            OnPropertyChanged("AssessmentName");
            OnPropertyChanged("SelectedItem");
            OnPropertyChanged("SelectedItemName");

        }




        /// <summary>
        /// While true, Save ignores every call.
        /// </summary>
        public bool IsShowingCorrectiveAction;


        private bool _isSaving;
        private object _saveLockHandle = new object();

        public bool IsSaving
        {
            get => _isSaving;
            set
            {
                _isSaving = value;
                OnPropertyChanged("IsSaving");
            }
        }

        /// <summary>
        /// IsSaving is tested once without the lock for a quick exit and again inside it, so two
        /// calls arriving together save only once.
        /// </summary>
        public async Task Save(IChecklistValue newValue)
        {
            // Prevent Double Saving

            if (IsSaving || IsShowingCorrectiveAction) return;

            Logger.Info("Assessment item saving: " + _englishSelectedItemName);

            lock (_saveLockHandle)
            {


                if (IsSaving == false)
                {
                    IsSaving = true;

                    if (newValue == null) return;

                    // Uses the OrgString and ModStart stored by Init, with no date.
                    _assessmentService.SetValue(SelectedItem,
                        newValue, OrgString, default(DateTime?), false, false, ModStart);

                    Logger.Info("Assessment item saved: " + _englishSelectedItemName);

                    // A value with an in-spec status that is not N/A stops here and waits on the
                    // prompt instead of moving on; any other value goes on to MoveNext.
                    if (newValue.IsInSpec != InSpecStatus.NotSet && !newValue.IsInputNA)
                    {
                        // Present Corrective Action Plans

                        OnPromptForCorrectiveAction?.Invoke(this,
                            new ActionArgs(SelectedItem, newValue));

                        // Cleared before returning so the next answer can be saved after the
                        // prompt.
                        IsSaving = false;

                        return;
                    }

                    IsSaving = false;
                }

            }

            // Awaited outside the lock because C# does not allow await inside a lock statement.
            await MoveNext();
        }

        /// <summary>
        /// At the last question it pops the page and leaves the index unchanged; otherwise it
        /// advances by one.
        /// </summary>
        public async Task MoveNext()
        {

            Logger.Info("Moving to next assessment item");

            int index = 1 + SelectedItemIndex;

            if (index >= Questions.Count)
            {
                // No next item, pop page

                Logger.Info("No next assessment item (last item) - popping page");

                PopPage(false);

                return;
            }
            else
            {

                // The index changes before Show so the view and the log read the new question.
                SelectedItemIndex = index;



                Show();

                _englishSelectedItemName = SelectedItem?.Name;

                // Outside English locales the log text gets an "(English: ...)" suffix.
                if (!_isEnglish)
                {
                    var currentCulture = _localizationService.DataLocale;
                    string jsonText = SelectedItem.Name;
                    _englishSelectedItemName = SelectedItem.Name + " (English: " + jsonText + ")";
                }



                var action = $"Next Assessment item presented: {_englishSelectedItemName} (ID={SelectedItem.Id}) Type={SelectedItem.Type}";

                Logger.Info(action);



            }

            // Reached only after advancing, because the path that pops the page returns before
            // this line.
            IsSaving = false;
        }
    }
}
