/*
 * Shows the corrective actions for a checklist item and its newly entered value, and passes the
 * page's button taps to a CorrectiveActionViewModel. The constructor builds the list and carousel
 * templates, stores the caller's delegate, subscribes to the view model's completed and canceled
 * events, and then initializes the view model. Most action buttons do nothing while IsCASaving
 * reports a save in progress. Each close path pops the top modal page if there is one, or
 * otherwise pops to the root, and then tells the delegate the outcome. Event subscriptions are
 * renewed each time the page appears and dropped when it disappears.
 */
using System;
using System.Threading.Tasks;
using AlnoVio.Core.Models;
using AlnoVio.Core.Resources;
using AlnoVio.Cross.Extensions;
using AlnoVio.Logging;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using AlnoVio.Cross.ViewModels;

namespace AlnoVio.Cross.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]


    public partial class CorrectiveActionPage : BasePage<CorrectiveActionViewModel>
    {

        /// <summary>
        /// Caller told the outcome only after the page has been popped: Completed after a save or a
        /// completed event, Canceled after a retry, a canceled event or the assessment back button.
        /// </summary>
        ICorrectiveActionDelegate Delegate;

        public CorrectiveActionPage(ICorrectiveActionDelegate parent, ChecklistItem checklistItem, IChecklistValue newValue, bool isAssessmentItem = false, bool isDraftSummaryItem = false)
        {
            Logger.Info($"Showing Corrective Actions for item {checklistItem.Id} - {checklistItem.Name} - entered value: {newValue.DisplayValue}");
            InitializeComponent();
            // The named controls exist only after InitializeComponent, so the templates and tap
            // handler must be attached after it.
            correctiveCarouselView.ItemTemplate = CreateImageTemplate();
            correctiveList.ItemTemplate = CreateCorrectiveActionTemplate();
            // The tapped list item itself is the command parameter.
            correctiveList.ItemTapped += (sender, e) => ViewModel.SelectOptionCommand.Execute(e.Item);


            this.ClearBackButton();

            this.Delegate = parent;

            // These handlers are added before Init runs, and OnAppearing removes and re-adds them,
            // so each stays subscribed once.
            ViewModel.OnCorrectiveActionCompleted += OnCorrectiveActionCompleted;
            ViewModel.OnCorrectiveActionCanceled += OnCorrectiveActionCanceled;

            ViewModel.Init(checklistItem, newValue, isAssessmentItem, isDraftSummaryItem);


        }

        private async void Back_Button(object sender, EventArgs e)
        {
            // Only assessment items with a modal page open close through this button; in every
            // other case the tap has no effect.
            if (ViewModel.IsAssessment && Navigation.ModalStack.Count > 0)
            {
                await Navigation.PopModalAsync();
                Delegate?.OnCorrectiveAction_Canceled();
            }

        }

        /// <summary>
        /// Always returns true, so the system back button never pops the page itself; it only shows
        /// an alert or a confirmation.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            // With no retries left the user sees an alert and stays on the page.
            if (ViewModel.RetriesRemaining <= 0)
            {
                this.Alert(AppResources.CorrectiveAction_RetryNotAllowedTitle, AppResources.CorrectiveAction_RetryNotAllowedMessage, "OK");
            }
            else
            {
                // The continuation runs on the UI synchronization context, so the navigation call
                // runs on the UI thread; a Yes answer pops a modal page if one is open, and no
                // delegate call follows.
                this.ConfirmYesNo(AppResources.CorrectiveAction_ComfirmRetryTitle, AppResources.CorrectiveAction_ConfirmRetryMessage, "Yes", "No").ContinueWith(async (t) =>
                       {
                           try
                           {
                               if (t.Result)
                               {
                                   if (Navigation.ModalStack.Count > 0)
                                   {
                                       await Navigation.PopModalAsync();
                                   }
                               }
                           }
                           catch (Exception ex)
                           {
                               Logger.Error("Issue encountered when canceling corrective: " + ex.Message);
                           }
                       }, TaskScheduler.FromCurrentSynchronizationContext());
            }
            return true;
        }

        private async void Delete_Image(object sender, EventArgs e)
        {
            // Deletes the image the carousel is currently showing.
            ViewModel?.DeleteImage((SliderImage)correctiveCarouselView.CurrentItem);
        }

        private async void Close_Window(object sender, EventArgs e)
        {
            ViewModel?.CloseWindow();
        }

        private void Add_Text(object sender, EventArgs e)
        {
            if (!ViewModel.IsCASaving())
            {
                ViewModel.PromptForTextEntry();
            }

        }

        private void View_Gallery(object sender, EventArgs e)
        {
            if (!ViewModel.IsCASaving())
            {
                ViewModel.ViewGallery();
            }
        }

        private void Select_Correctives(object sender, EventArgs e)
        {
            if (!ViewModel.IsCASaving())
            {
                ViewModel.SelectCorrectives();
            }
        }

        private async void Add_Photo(object sender, EventArgs e)
        {
            if (!ViewModel.IsCASaving())
            {
                // Nothing follows the await, so resuming off the UI thread does not affect this
                // handler.
                await ViewModel.AddPhotos().ConfigureAwait(false);
            }
        }

        private async void Save_Clicked(object sender, EventArgs e)
        {
            if (!ViewModel.IsCASaving())
            {
                ViewModel?.Save();
            }
        }

        private async void Execute_Save_Clicked(object sender, EventArgs e)
        {
            // A false result leaves the page open with nothing popped and the delegate not called.
            bool success = await ViewModel?.ExecuteSaveClicked();

            try
            {
                if (success)
                {
                    // A modal page is popped when the modal stack holds any; otherwise the
                    // navigation stack is popped to its root.
                    if (Navigation.ModalStack.Count > 0)
                    {
                        await Navigation.PopModalAsync();
                    }
                    else
                    {
                        await Navigation.PopToRootAsync();
                    }
                    // Notified only after the navigation step has finished without throwing.
                    Delegate?.OnCorrectiveAction_Completed();
                }

            }
            catch (Exception ex)
            {
                Logger.Error("Issue encountered when completing corrective: " + ex.Message);
            }
        }

        private async void Execute_Retry_Clicked(object sender, EventArgs e)
        {
            bool success = await ViewModel?.ExecuteRetryClicked();

            try
            {
                if (success)
                {
                    if (Navigation.ModalStack.Count > 0)
                    {
                        await Navigation.PopModalAsync();
                    }
                    else
                    {
                        await Navigation.PopToRootAsync();
                    }

                    // A successful retry reports Canceled, not Completed, to the delegate.
                    Delegate?.OnCorrectiveAction_Canceled();
                }

            }
            catch (Exception ex)
            {
                Logger.Error("Issue encountered when canceling corrective: " + ex.Message);
            }
        }

        /// <summary>
        /// Raised by the view model; runs the same close-then-notify sequence as the save button.
        /// </summary>
        private async void OnCorrectiveActionCompleted(object sender, EventArgs args)
        {
            try
            {
                if (Navigation.ModalStack.Count > 0)
                {
                    await Navigation.PopModalAsync();
                }
                else
                {
                    await Navigation.PopToRootAsync();
                }
                Delegate?.OnCorrectiveAction_Completed();

            }
            catch (Exception ex)
            {
                Logger.Error("Issue encountered when completing corrective: " + ex.Message);
            }
        }

        /// <summary>
        /// Raised by the view model; closes the page the same way, then reports Canceled.
        /// </summary>
        private async void OnCorrectiveActionCanceled(object sender, EventArgs args)
        {
            try
            {
                if (Navigation.ModalStack.Count > 0)
                {
                    await Navigation.PopModalAsync();
                }
                else
                {
                    await Navigation.PopToRootAsync();
                }
                Delegate?.OnCorrectiveAction_Canceled();

            }
            catch (Exception ex)
            {
                Logger.Error("Issue encountered when completing corrective: " + ex.Message);
            }

        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Removing before adding keeps exactly one subscription each, because the constructor
            // already subscribed and the page can appear more than once; removing a handler that
            // is not attached does nothing.
            ViewModel.OnCorrectiveActionCompleted -= OnCorrectiveActionCompleted;
            ViewModel.OnCorrectiveActionCanceled -= OnCorrectiveActionCanceled;
            ViewModel.OnCorrectiveActionCompleted += OnCorrectiveActionCompleted;
            ViewModel.OnCorrectiveActionCanceled += OnCorrectiveActionCanceled;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // While the page is hidden, view model events no longer pop it or reach the delegate
            // until it appears again.
            ViewModel.OnCorrectiveActionCompleted -= OnCorrectiveActionCompleted;
            ViewModel.OnCorrectiveActionCanceled -= OnCorrectiveActionCanceled;
        }
    }
}
