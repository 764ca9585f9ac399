/*
 * Shows one data-entry control for the wizard view model's selected checklist item and turns
 * view-model events into navigation and corrective-action prompts. The constructor subscribes to
 * four view-model events, and Dispose removes the same four. On each SelectedItem change and each
 * appearance, the current control is disposed and replaced by a new one chosen by item type, and
 * that control's own view model is wired back to the wizard. A static flag, guarded by a lock,
 * keeps more than one corrective-action modal from opening. Completing the action advances the
 * wizard, while cancelling it or reappearing clears the flag and resets validation errors.
 */
using System;
using System.ComponentModel;
using AlnoVio.Core;
using AlnoVio.Core.Models;
using AlnoVio.Cross.Controls;
using AlnoVio.Cross.Extensions;
using AlnoVio.Cross.ViewModels;
using AlnoVio.Logging;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlnoVio.Cross.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AssessmentWizardPage : BasePage<AssessmentWizardViewModel>, IDisposable, ICorrectiveActionDelegate
    {
        public AssessmentWizardPage()
        {
            InitializeComponent();
            PageExtensions.ClearBackButton(this);

            skipButton.Command = new Command(Skip_Clicked);
            // Each subscription here has a matching removal in Dispose; until Dispose runs, the
            // view model holds a reference to this page through these handlers.
            ViewModel.OnPagePopped += WizardPage_Popped;
            ViewModel.OnPagePushed += ViewModel_OnPagePushed;
            ViewModel.PropertyChanged += ViewModel_PropertyChanged;
            ViewModel.OnPromptForCorrectiveAction += PromptForCorrectiveAction;
        }

        protected override bool OnBackButtonPressed()
        {
            Logger.Info("Back button clicked from assessment item");
            return base.OnBackButtonPressed();
        }

        public void Dispose()
        {
            ViewModel.OnPagePopped -= WizardPage_Popped;
            ViewModel.OnPagePushed -= ViewModel_OnPagePushed;
            ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
            ViewModel.OnPromptForCorrectiveAction -= PromptForCorrectiveAction;
        }

        /// <summary>
        /// N_A, an unlisted type or a null item gives null, and FillContainer then leaves the
        /// container empty.
        /// </summary>
        private ContentView CreateControl(ChecklistItem item)
        {
            if (item == null)
            {
                return null;
            }
            switch (item.Type)
            {
                case ChecklistItemType.Bool:
                    return new DataEntryBoolean();
                case ChecklistItemType.ManualTemp:
                    return new DataEntryManualTemp();
                case ChecklistItemType.MultipleChoice:
                    return new DataEntryMultipleChoice();
                case ChecklistItemType.Numeric:
                    return new DataEntryNumeric();
                case ChecklistItemType.Photo:
                    return new DataEntryPhoto();
                case ChecklistItemType.Text:
                    return new DataEntryText();                    
                case ChecklistItemType.N_A:
                default:
                    return null;
            }
        }

        private void ClearContainer()
        {
            // The old content is captured before it is detached, so it is disposed only after it
            // is no longer shown; content that isn't IDisposable is simply detached.
            var disposable = dataEntryContainer.Content as IDisposable;
            dataEntryContainer.Content = null;
            disposable?.Dispose();
            disposable = null;
        }

        private void FillContainer()
        {
            var control = CreateControl(ViewModel.SelectedItem);
            if (control == null) return;

            dataEntryContainer.Content = control;
            // Only controls whose BindingContext implements IDataEntryViewModel are wired, and
            // Wizard is assigned before Init runs.
            if (control.BindingContext is IDataEntryViewModel viewModel)
            {
                viewModel.Wizard = ViewModel;
                viewModel.Init(ViewModel.SelectedItem);
                viewModel.CanSelectNa = true;
                viewModel.CanAddPhoto = true;
                viewModel.CanAddText = true;
                // False when the item has no Value; otherwise true only when HasPreviousValue is
                // exactly true.
                viewModel.HasPreviousValue = ViewModel.SelectedItem.Value != null && ViewModel.SelectedItem.Value.HasPreviousValue == true;
            }
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (nameof(ViewModel.SelectedItem) == e.PropertyName)
            {
                // Clear runs before fill, so the previous control is disposed before its
                // replacement is placed.
                App.RunOnMainThread(async () =>
                {
                    ClearContainer();
                    FillContainer();
                });
            }
        }

        private void WizardPage_Popped(object sender, StackArgs args)
        {
            App.RunOnMainThread(async () =>
            {
                try
                {
                    // Pops only when another page lies beneath this one, so a root page is never
                    // popped; a failed pop is logged, not rethrown.
                    if (Navigation.NavigationStack.Count > 1)
                    {
                        await Navigation.PopAsync();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("Exception caught popping AssessmentWizardPage " + ex.Message);
                }
            });
        }
        private void ViewModel_OnPagePushed(object sender, StackArgs args)
        {
            try
            {
                App.RunOnMainThread(async () =>
                {
                    // The empty ContinueWith lets the await finish even if the push faults, so
                    // that fault never reaches the catch below, which sees only errors raised
                    // while scheduling.
                    await Navigation.PushModalAsync(args.Page).ContinueWith(t => { });
                });

            }
            catch (Exception ex)
            {
                Logger.Error("Exception caught Pushing AssessmentWizardPage " + ex.Message);
            }
        }

        private void Skip_Clicked()
        {
            Logger.Info("Skip clicked");
            ViewModel.MoveNext();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Any corrective action still marked as showing is cancelled before the control is
            // rebuilt from the current SelectedItem.
            CancelCorrectiveAction();
            ClearContainer();
            FillContainer();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            (dataEntryContainer.Content as IDisposable)?.Dispose();
        }

        /// <summary>
        /// Static, so the flag and lock are shared by every instance of this page.
        /// </summary>
        static object _correctiveActionLockHandle = new object();
        private static bool ShowingCorrectiveAction { get; set; }
        private void PromptForCorrectiveAction(object sender, ActionArgs args)
        {
            // Checked once outside the lock for a cheap exit and again inside it, so two prompts
            // racing past the first check still open only one modal.
            if (ShowingCorrectiveAction) return;

            lock (_correctiveActionLockHandle)
            {
                if (ShowingCorrectiveAction) return;

                ShowingCorrectiveAction = true;
                ViewModel.IsShowingCorrectiveAction = true;
                // The page passes itself as the ICorrectiveActionDelegate, along with the item and
                // value from the event args; the push is not awaited.
                Navigation.PushModalAsync(new NavigationPage(new CorrectiveActionPage(this, args.ChecklistItem, args.ChecklistValue, true, false)));
            }
        }

        public void OnCorrectiveAction_Canceled()
        {
            CancelCorrectiveAction();
        }

        public async void OnCorrectiveAction_Completed()
        {
            // Both flags are cleared before MoveNext, so a prompt raised while advancing can open
            // a new modal instead of being ignored.
            ShowingCorrectiveAction = false;
            ViewModel.IsShowingCorrectiveAction = false;
            await ViewModel.MoveNext();
        }

        private void CancelCorrectiveAction()
        {
            // Nothing is reset unless a corrective action was marked as showing.
            if (!ShowingCorrectiveAction) return;

            ShowingCorrectiveAction = false;
            ViewModel.IsShowingCorrectiveAction = false;
            ViewModel.ResetValidationErrors();
        }
    }
}
