/*
 * Lists the locations of one assessment and opens the category checklist for a chosen location.
 * Each time the page appears, the view model reloads the locations using the stored assignment and
 * assessment ids. Tapping a location that is not yet inspected records it in the view model and
 * prompts for text. Tapping an inspected one shows a completed dialog instead. Save runs the save
 * command, takes the entered text as the manager on duty and pushes an AssessmentCategoryPage for
 * the selected location.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlnoVio.Cross.Extensions;
using AlnoVio.Cross.Presenters;
using AlnoVio.Cross.ViewModels;
using AlnoVio.Core;
using AlnoVio.Core.Models.Assessment;
using AlnoVio.Logging;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;
using NavigationPage = Xamarin.Forms.NavigationPage;

namespace AlnoVio.Cross.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AssessmentLocationPage : BasePage<AssessmentLocationViewModel>
    {
        private string AssignmentStringId;

        private string AssessmentStringId;

        public List<AssessmentLocation> Locations { get; set; }

        public Dictionary<string, AssessmentEmployee> Employees { get; set; }

        public AssessmentLocationPage(string assignmentStringId, string assessmentStringId)
        {
            AssignmentStringId = assignmentStringId;
            AssessmentStringId = assessmentStringId;
            // The null-conditional call leaves Locations null when ViewModel is not set at this
            // point.
            Locations = ViewModel?.GetAssessmentLocations(assignmentStringId);
            InitializeComponent();
            this.ClearBackButton();
        }

        public void Refresh()
        {
            Logger.Info("Refreshing Locations...");
            ViewModel.Refresh(null, AssessmentStringId, AssignmentStringId);
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // OnAppearing also runs when a pushed page is popped, so the list reloads after
            // returning from the category page.
            ViewModel?.Refresh(null, AssessmentStringId, AssignmentStringId);
        }

        public async void Location_Selected(object sender, SelectedItemChangedEventArgs e)
        {
            // ListView also raises this event with a null item when a selection is removed; such
            // events are ignored here.
            if (e.SelectedItem == null) return;

            var selectedLocation = e.SelectedItem as AssessmentLocationPresenter;

            // The selection is cleared after the completed dialog so that the same row can raise
            // the event again when tapped.
            if (selectedLocation.Status != ChecklistItemStatus.Inspected)
            {
                ViewModel.Location_Selected(selectedLocation.OrganizationString, AssessmentStringId);
                ViewModel.PromptForText();
            }
            else
            {
                ViewModel.PopCompletedDialog(AssessmentStringId);
                ViewModel.ClearSelection();
            }
        }

        private void Save_Clicked(object sender, System.EventArgs e)
        {
            Logger.Info("Save clicked (Input=???)");
            ViewModel.SaveCommand.Execute(null);
            // UserInput holds the text entered at the prompt; both it and SelectedLocation are
            // read before the selection is cleared below.
            var managerOnDuty = ViewModel.UserInput;
            ShowCategories(AssessmentStringId, ViewModel.SelectedLocation.Organization, managerOnDuty);

            ViewModel.ClearSelection();
        }

        private void Cancel_Clicked(object sender, System.EventArgs e)
        {
            Logger.Info("Cancel clicked");
            ViewModel.ClearSelection();
            ViewModel.CancelCommand.Execute(null);
        }

        /// <summary>
        /// The top of the navigation stack is checked only to log a message; a new category page is
        /// pushed in either case, and the method returns true once the push completes.
        /// </summary>
        private async Task<bool> ShowCategories(string assessmentStringId = null, string orgString = null, string managerOnDuty = null)
        {
            var currentPage = Navigation.NavigationStack.LastOrDefault();
            Logger.Info($"ShowCategories({assessmentStringId}/{orgString}/{managerOnDuty})");
            if (currentPage is AssessmentCategoryPage)
            {
                Logger.Info("AssessmentCategoryPage already loaded");
            }

            var categoriesPage = new AssessmentCategoryPage(assessmentStringId, orgString, managerOnDuty, AssignmentStringId);
            await Navigation.PushAsync(categoriesPage);
            return true;
        }
    }
}
