/*
 * Shows the data entry control for the view model's selected checklist item, and rebuilds it
 * whenever SelectedItem changes or the page appears. The constructor subscribes five view model
 * handlers, and Dispose removes them again. The navigation these handlers trigger runs through
 * App.RunOnMainThread. A corrective action prompt pushes a modal CorrectiveActionPage guarded by a
 * static flag. The flag is cleared when that page reports completion, which advances to the next
 * item, or cancellation, or when this page appears with the flag still set.
 */
using System;
using System.ComponentModel;
using AlnoVio.Core;
using AlnoVio.Core.Models;
using AlnoVio.Core.Resources;
using AlnoVio.Cross.Controls;
using AlnoVio.Cross.Extensions;
using AlnoVio.Cross.ViewModels;
using AlnoVio.Logging;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlnoVio.Cross.Views
{
    /// <summary>
    /// Steps through the items of a checklist, one data entry control at a time.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChecklistWizardPage : BasePage<ChecklistWizardViewModel>, IDisposable, ICorrectiveActionDelegate
    {
        /// <summary>
        /// Handed to the probe data entry control, which asks it to pick or select a probe.
        /// </summary>
        public IProbeSelectionDelegate ProbeSelectionDelegate { get; set; }

        public ChecklistWizardPage()
        {
            InitializeComponent();
            PageExtensions.ClearBackButton(this);

            skipButton.Command = new Command(Skip_Clicked);
            // Each subscription holds a reference to this page, so the view model keeps the page
            // reachable until Dispose removes these handlers.
            ViewModel.OnPagePopped += WizardPage_Popped;
            ViewModel.OnPagePushed += ViewModel_OnPagePushed;
            ViewModel.PropertyChanged += ViewModel_PropertyChanged;
            ViewModel.OnPromptForCorrectiveAction += PromptForCorrectiveAction;
            ViewModel.OnChecklistExpired += ViewModel_OnChecklistExpired;
        }

        protected override bool OnBackButtonPressed()
        {
            Logger.Info("Back button clicked from checklist item");
            return base.OnBackButtonPressed();
        }

        public void Dispose()
        {
            ViewModel.OnPagePopped -= WizardPage_Popped;
            ViewModel.OnPagePushed -= ViewModel_OnPagePushed;
            ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
            ViewModel.OnPromptForCorrectiveAction -= PromptForCorrectiveAction;
            ViewModel.OnChecklistExpired -= ViewModel_OnChecklistExpired;
        }

        /// <summary>
        /// Returns a new control on each call, or null for a null item or an unlisted type. A probe
        /// control gets whatever ProbeSelectionDelegate holds at that moment, so the delegate must
        /// be set before such an item is shown.
        /// </summary>
        private ContentView CreateControl(ChecklistItem item)
        {
            if (item == null)
            {
                return null;
            }
            switch (item.Type)
            {
                case ChecklistItemType.Boolean:
                    return new DataEntryBoolean();
                case ChecklistItemType.ManualTemp:
                    return new DataEntryManualTemp();
                case ChecklistItemType.ProbeTemp:
                    return new DataEntryProbe(ProbeSelectionDelegate);
                case ChecklistItemType.MultipleChoice:
                    return new DataEntryMultipleChoice();
                case ChecklistItemType.Numeric:
                    return new DataEntryNumeric();
                case ChecklistItemType.Photo:
                    return new DataEntryPhoto();
                case ChecklistItemType.Signature:
                    return new DataEntrySignature();
                case ChecklistItemType.Text:
                    return new DataEntryText();
                default:
                    return null;
            }
        }

        private void ClearContainer()
        {
            // The content is detached before it is disposed, so the container never holds a
            // control that has already been disposed.
            var disposable = dataEntryContainer.Content as IDisposable;
            dataEntryContainer.Content = null;
            disposable?.Dispose();
        }

        private void FillContainer()
        {
            // Skip is offered only where the list's rule allows it for the item shown.
            ToolbarItems.Remove(skipButton);
            // Removing the button first keeps it from being added twice when FillContainer runs
            // again for the next item.
            if (ViewModel.AllowSkip) ToolbarItems.Add(skipButton);

            var control = CreateControl(ViewModel.SelectedItem);
            if (control == null) return;

            dataEntryContainer.Content = control;
            // Only a control whose BindingContext implements IDataEntryViewModel gets the wizard,
            // the item and the checklist's options; any other control is shown unconfigured.
            if (control.BindingContext is IDataEntryViewModel viewModel)
            {
                var checklist = ViewModel.Checklist;
                viewModel.Wizard = ViewModel;
                viewModel.Init(ViewModel.SelectedItem);
                // The checklist's own options decide what the entry offers.
                viewModel.CanSelectNa = checklist?.AllowBooleanNotApplicableOption ?? false;
                viewModel.CanAddPhoto = checklist?.AllowAddPhotoOption ?? false;
                viewModel.CanAddText = checklist?.AllowAddTextOption ?? false;
                // False when the item has no value or when its HasPreviousValue flag is anything
                // other than true.
                viewModel.HasPreviousValue = ViewModel.SelectedItem.Value != null && ViewModel.SelectedItem.Value.HasPreviousValue == true;
            }
            // A probe entry listens to the probe from here until ClearContainer disposes it.
            (control as DataEntryProbe)?.Connect();
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (nameof(ViewModel.SelectedItem) == e.PropertyName)
            {
                App.RunOnMainThread(() =>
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
                    // The count check keeps the root page from being popped, and a failed pop is
                    // logged so the exception does not escape the async lambda.
                    if (Navigation.NavigationStack.Count > 1)
                    {
                        await Navigation.PopAsync();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("Exception caught popping ChecklistWizardPage " + ex.Message);
                }
            });
        }

        private void ViewModel_OnPagePushed(object sender, StackArgs args)
        {
            App.RunOnMainThread(async () =>
            {
                // The empty continuation completes whether the push succeeded or faulted, so a
                // push failure is neither rethrown nor logged here.
                await Navigation.PushModalAsync(args.Page).ContinueWith(t => { });
            });
        }

        /// <summary>
        /// The checklist ran out while an item was open: the user is told and sent back to the
        /// checklist selection.
        /// </summary>
        private void ViewModel_OnChecklistExpired(object sender, EventArgs args)
        {
            App.RunOnMainThread(async () =>
            {
                // The alert is awaited, so the stack is popped only after the user dismisses it; a
                // null Checklist leaves the due date blank in the message.
                await DisplayAlert(AppResources.IntervalAlertTitle,
                                   string.Format(AppResources.ChecklistExpiredFormat, ViewModel.Checklist?.DueDate),
                                   AppResources.OkButtonLabel);
                if (Navigation.NavigationStack.Count > 1) await Navigation.PopToRootAsync();
            });
        }

        private void Skip_Clicked()
        {
            Logger.Info("Skip clicked");
            ViewModel.MoveNext();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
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
        /// Both fields are static, so the flag and its lock are shared by every instance of this
        /// page: only one corrective action prompt can be open across all of them until the flag is
        /// cleared.
        /// </summary>
        static object _correctiveActionLockHandle = new object();
        private static bool ShowingCorrectiveAction { get; set; }
        private void PromptForCorrectiveAction(object sender, ActionArgs args)
        {
            if (ShowingCorrectiveAction) return;

            lock (_correctiveActionLockHandle)
            {
                // The flag is checked again under the lock because another caller may have set it
                // between the first check and taking the lock.
                if (ShowingCorrectiveAction) return;

                ShowingCorrectiveAction = true;
                ViewModel.IsShowingCorrectiveAction = true;
                // The flag is set before the push, which is not awaited, so a prompt arriving
                // meanwhile returns early; the new page receives this page as its delegate to
                // report completion or cancellation.
                Navigation.PushModalAsync(new NavigationPage(new CorrectiveActionPage(this, args.ChecklistItem, args.ChecklistValue)));
            }
        }

        public void OnCorrectiveAction_Canceled()
        {
            CancelCorrectiveAction();
        }

        public async void OnCorrectiveAction_Completed()
        {
            // Both flags are cleared before advancing, so a prompt raised for the next item is not
            // dropped by the early return.
            ShowingCorrectiveAction = false;
            ViewModel.IsShowingCorrectiveAction = false;
            await ViewModel.MoveNext();
        }

        private void CancelCorrectiveAction()
        {
            // OnAppearing calls this every time, so the early return limits the validation reset
            // to a prompt that was still open.
            if (!ShowingCorrectiveAction) return;

            ShowingCorrectiveAction = false;
            ViewModel.IsShowingCorrectiveAction = false;
            ViewModel.ResetValidationErrors();
        }
    }
}
