/*
 * Drives a task list screen and a new-task modal. Refresh reloads the Tasks collection from the
 * task service. When asked for a full refresh, it first checks that the API can be reached,
 * validates tokens, pushes pending entries and pulls task definitions. The modal collects a title,
 * a description and photos. Each photo is appended to SliderSource, and the bound
 * ObservableSliderSource is then rebuilt as a copy of that list. Most flags are plain
 * auto-properties, so Show must follow any change to raise their notifications. SubmitTask refuses
 * to run twice at once, pushes the entry together with SliderSource, then resets the modal through
 * ClearModal.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Autofac;
using AlnoVio.Cross.Helpers;
using AlnoVio.Cross.Presenters;
using AlnoVio.Cross.Services;
using AlnoVio.Core;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Resources;
using AlnoVio.Core.Services;
using AlnoVio.Logging;
using AlnoVio.Core.Models;
using PCLStorage;
using Xamarin.Forms;
using Xamarin.Essentials;
using System.IO;
using Acr.UserDialogs;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using NativeMedia;

namespace AlnoVio.Cross.ViewModels
{
    /// <summary>
    /// TaskSelectionViewModel
    /// </summary>
    public class TaskSelectionViewModel : BaseViewModel
    {
        readonly IApp _app;
        readonly ITimeService _timeService;
        readonly ICustomerTaskResponseService _taskService;
        readonly IDeviceInfoService _deviceInfoService;
        readonly IDialogService _dialogService;
        readonly IApiDataService _dataService;
        
        public const string ImageFilenameFormat = "IMG_{0:yyyyMMdd-HHmmss}.jpeg";
        /// <summary>
        /// Read on every access, so each DefaultMediaOptions instance gets a name built from the
        /// network time at that moment.
        /// </summary>
        public string NewFileName => string.Format(ImageFilenameFormat, _timeService.NetworkTime);
        private string _lastEntryCustomText;
        private string _lastEntryTaskDescription;
        /// <summary>
        /// Backing list for the photos. ObservableSliderSource is a separate copy built from it, so
        /// adding to this list alone changes nothing on screen until a new ObservableCollection is
        /// assigned through the property.
        /// </summary>
        protected IList<SliderImage> SliderSource;
        /// <summary>
        /// Assigning this field directly, as the constructor and ClearModal do, raises no change
        /// notification, unlike assigning through the ObservableSliderSource setter.
        /// </summary>
        public ObservableCollection<SliderImage> _ObservableSliderSource;

        /// <summary>
        /// Read from settings on each access and defaults to false when the key is absent.
        /// </summary>
        private bool _savePhotosToAlbum =>
          ServiceLocator.Current.Settings.GetBool("SavePhotosToDevice", false);

        /// <summary>
        /// Set once SubmitTask has passed validation and cleared when it ends, so a second tap
        /// while a submission is in flight returns immediately.
        /// </summary>
        private bool _isSubmitted;
        /// <summary>
        /// These auto-properties raise no notification themselves; the methods below call
        /// OnPropertyChanged or Show after changing them.
        /// </summary>
        public bool IsSynchronizing { get; set; }
        public string StatusMessage { get; set; }
        public bool IsNewTask { get; set; }
        public TaskPresenter SelectedTask { get; set; }
        public ObservableCollection<TaskPresenter> Tasks { get; set; }
        public ObservableCollection<SliderImage> ObservableSliderSource
        {
            get => _ObservableSliderSource;
            set
            {
                _ObservableSliderSource = value;
                OnPropertyChanged("ObservableSliderSource");
            }
        }

        /// <summary>
        /// Resolved through the service locator by field initializers, which run before the
        /// constructor body.
        /// </summary>
        public IImageService _imageService = ServiceLocator.Current.Resolve<IImageService>();
        public IFileSystemService _fileSystemService = ServiceLocator.Current.Resolve<IFileSystemService>();

        public string PhotoPathFromPicker { get; set; }
        public bool PromptingForText { get; set; }
        public bool PromptingForTaskDecription { get; set; }
        public bool PromptingForImageSlider { get; set; }
        public string CustomText { get; set; }
        public string CustomTaskDescription { get; set; }

        private ICommand _refreshCommand;
        /// <summary>
        /// The Task returned by Refresh is discarded by this synchronous Command, so the command
        /// finishes before the full refresh does.
        /// </summary>
        public ICommand RefreshCommand => _refreshCommand ?? (_refreshCommand = new Command(() => Refresh(true)));

        private IAsyncCommand _saveTaskDescriptionCommand;
        public IAsyncCommand SaveTaskDescriptionCommand => _saveTaskDescriptionCommand ?? (_saveTaskDescriptionCommand = new AsyncCommand(ExecuteSaveTaskDescription, this));

        private AsyncCommand _syncCommand;
        public AsyncCommand SyncCommand => _syncCommand ?? (_syncCommand = new AsyncCommand(Sync, this));

        private AsyncCommand _newTaskCommand;
        public AsyncCommand NewTaskCommand => _newTaskCommand ?? (_newTaskCommand = new AsyncCommand(NewTask, this));

        private AsyncCommand _cancelTaskCommand;
        public AsyncCommand CancelTaskCommand => _cancelTaskCommand ?? (_cancelTaskCommand = new AsyncCommand(CancelTask, this));

        private AsyncCommand _submitTaskCommand;
        public AsyncCommand SubmitTaskCommand => _submitTaskCommand ?? (_submitTaskCommand = new AsyncCommand(SubmitTask, this));

        /// <summary>
        /// The constructor subscribes to authentication changes, so each successful sign-in
        /// triggers a local task reload.
        /// </summary>
        public TaskSelectionViewModel(ISettingsService settingsService, IApp app, ITimeService timeService, ICustomerTaskResponseService taskService, IDeviceInfoService deviceInfoService, IApiDataService dataService, IDialogService dialogService) : base(settingsService)
        {
            _app = app;
            _timeService = timeService;
            _taskService = taskService;
            _deviceInfoService = deviceInfoService;
            _dataService = dataService;
            _dialogService = dialogService;
            _app.OnAuthenticationChanged += App_OnAuthenticationChanged;
            IsNewTask = false;

            SliderSource = new List<SliderImage>();
            // Starts the bound collection as an empty copy of the empty backing list.
            _ObservableSliderSource = new ObservableCollection<SliderImage>(SliderSource);

            Tasks = new ObservableCollection<TaskPresenter>();
        }

        /// <summary>
        /// An async void handler, as event handlers are. Signed-out notifications are ignored;
        /// otherwise Refresh runs with fullRefresh false, which only reloads local tasks.
        /// </summary>
        private async void App_OnAuthenticationChanged(bool authenticated, bool userOrAccountChanged)
        {
            if (!authenticated) { return; }
            await Refresh();
        }

        /// <summary>
        /// Clears and refills the same Tasks instance instead of replacing it, so the existing
        /// binding keeps working; each task from the service is wrapped in a TaskPresenter.
        /// </summary>
        private void LoadTasks()
        {
            var tasks = _taskService.GetTasks(true);
            Tasks.Clear();
            foreach (var task in tasks)
            {
                Tasks.Add(new TaskPresenter(task));
            }
        }

        /// <summary>
        /// With fullRefresh false, this only reloads tasks and republishes the modal state. With
        /// true, it also checks reachability, validates tokens, and pushes before pulling. It
        /// returns early only when the tokens are rejected.
        /// </summary>
        public async Task Refresh(bool fullRefresh = false)
        {
            // Let the user know we are spooling up
            _dialogService?.ShowLoading(AppResources.Syncing);

            // We need to check with database if we have latest data... so yes, we want the "full" data pull.
            if(fullRefresh == true)
            {
                // Check connectivity
                var isReachable = false;
                // Any exception from the reachability check is logged and leaves isReachable
                // false, so the method takes the offline branch.
                try
                {
                    isReachable = await _deviceInfoService?.IsApiReachable();
                }
                catch (Exception e)
                {
                    Logger.Error(e.StackTrace);
                }

                if (isReachable)
                {
                    try
                    {
                        Logger.Info("Validating token prior to refreshing task and response data.");
                        // The boolean result is only logged. Only UnauthorizedAccessException ends
                        // the refresh; other exception types propagate to the caller.
                        var valid = await _dataService.RefreshTokens(false, true);
                        Logger.Info($"Is token valid: {valid}");
                    }
                    catch (UnauthorizedAccessException uex)
                    {
                        Logger.Error("Refresh failed while refreshing tasks! Tokens are invalid. Signing out. " + uex.Message);
                        // Tokens are cleared and a signed-out event is raised. Returning here
                        // skips LoadTasks.
                        Settings.ResetTokens();
                        ((App)Application.Current).DispatchAuthenticationChanged(false, false);
                        _dialogService?.HideLoading();
                        return;
                    }

                    Logger.Info("TaskSelectionViewModel.Refresh(). Full Refresh is true. Loading Task Definitions.");
                    TaskCompletedCallback callback = new TaskCompletedCallback(TaskDefinitionsCompleted);

                    // Pending entries are pushed first. A false result skips the pull, but
                    // execution still falls through to LoadTasks with whatever is stored locally.
                    var result = await _taskService.PushEntries();
                    if (result)
                    {
                        // The callback only logs the result when the pull completes.
                        await _taskService.PullTaskDefinitions(callback);
                    }
                    else
                    {
                        Logger.Error("Unable to pull task definitions! There was an error during the PushEntries() method.");
                    }
                }
                else
                {
                    // Let the user know we are offline
                    await _dialogService?.DisplayAlertAsync(AppResources.NoConnectivityAlert,
                      AppResources.NetworkDisconnected, AppResources.OkButtonLabel);
                }
            }

            // Load data
            Logger.Info("***************** starting LoadTasks()");
            // Reached on the offline path, the non-full path and after push and pull; only the
            // rejected-token path skips it.
            LoadTasks();

            _dialogService?.HideLoading();

            Show();
        }

        /// <summary>
        /// Completion callback for PullTaskDefinitions; it only logs the result.
        /// </summary>
        private void TaskDefinitionsCompleted(bool taskResult)
        {
            Logger.Info($"PullTaskDefinitions have completed. Result: {taskResult}");
        }

        /// <summary>
        /// Raises change notifications for the modal flags, the text fields and the slider
        /// collection, which do not raise them on their own. Call it after changing any of them.
        /// </summary>
        public void Show()
        {
            OnPropertyChanged("IsNewTask");
            OnPropertyChanged("PromptingForText");
            OnPropertyChanged("CustomText");
            OnPropertyChanged("Options");
            OnPropertyChanged("CustomTaskDescription");
            OnPropertyChanged("PromptingForTaskDecription");
            OnPropertyChanged("PromptingForImageSlider");
            OnPropertyChanged("ObservableSliderSource");
        }

        /// <summary>
        /// If a description was saved earlier through ExecuteSaveTaskDescription, it is copied back
        /// into the field; otherwise the field keeps its current value.
        /// </summary>
        public void PromptForTaskDescription()
        {
            Logger.Info("Prompting user for a task description...");
            if (!string.IsNullOrWhiteSpace(_lastEntryTaskDescription))
            {
                Logger.Info("Pre-populating with text description from last entry...");
                CustomTaskDescription = _lastEntryTaskDescription;
            }

            PromptingForTaskDecription = true;
            Show();
        }

        /// <summary>
        /// A new options object is built on each access, carrying a fresh file name. Photos are
        /// resized so the larger side is at most 1024 pixels, and are saved to the album only when
        /// the setting is on.
        /// </summary>
        private StoreCameraMediaOptions DefaultMediaOptions => new StoreCameraMediaOptions()
        {
            DefaultCamera = CameraDevice.Rear,
            Directory = "Brirevan_Temp",
            Name = NewFileName,
            PhotoSize = Plugin.Media.Abstractions.PhotoSize.MaxWidthHeight,
            MaxWidthHeight = 1024,
            SaveToAlbum = _savePhotosToAlbum
        };

        /// <summary>
        /// On iOS, the photo is captured with NativeMedia and copied by the image service into the
        /// task-response images folder. Elsewhere, the Media plugin takes the photo using
        /// DefaultMediaOptions. Either way, one SliderImage is appended and the slider is opened.
        /// </summary>
        public async Task AddPhoto()
        {
            Logger.Info("Take photo clicked");

            try
            {
                if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS)
                {
                    // Devices without capture support return silently, without a log entry or an
                    // alert.
                    if (!NativeMedia.MediaGallery.CheckCapturePhotoSupport()) return;

                    var permissionCheck = await Xamarin.Essentials.Permissions.RequestAsync<Xamarin.Essentials.Permissions.Camera>();
                    // A status other than Granted returns silently; a PermissionException thrown
                    // by the request is handled by the catch below.
                    if (permissionCheck != Xamarin.Essentials.PermissionStatus.Granted) return;

                    // Save the photo to the custom defined folder in our app
                    var mediaFile = await NativeMedia.MediaGallery.CapturePhotoAsync();
                    if (mediaFile == null)
                    {
                        Logger.Error("MediaPicker returned null object.");
                        return;
                    }

                    var folder = await _fileSystemService.GetTaskResponseImagesSubFolder();


                    // The image service returns the stored path; null means the copy failed, and
                    // the photo is not added.
                    PhotoPathFromPicker = await _imageService.LoadPhotoAsync(mediaFile, folder.Path);

                    if (PhotoPathFromPicker == null)
                    {
                        Logger.Error("PhotoPathFromPicker encountered an issue... FilePath: " + PhotoPathFromPicker + " - FileName: " + mediaFile.NameWithoutExtension);
                        return;
                    }

                    //Get image stream to build HD image to show on slider.
                    ImageSource slideImage = await _imageService.BuildImageSource(mediaFile);

                    //Build List of images to push to slider.
                    SliderSource.Add(new SliderImage() { ImageUrl = PhotoPathFromPicker, RawImage = slideImage, IsResponseImage = false });
                }
                else
                {
                    if (!CrossMedia.Current.IsTakePhotoSupported || !CrossMedia.Current.IsCameraAvailable)
                    {
                        Logger.Info("Camera is not supported.");
                        return;
                    }
                    // The Media plugin must be initialized before TakePhotoAsync is called.
                    await CrossMedia.Current.Initialize();

                    var mediaFile = await CrossMedia.Current.TakePhotoAsync(DefaultMediaOptions);

                    // The Media plugin returns null when the user cancels the camera, so no image
                    // is added.
                    if (mediaFile == null)
                    {
                        Logger.Error("MediaFile encountered an issue...");
                        return;
                    }

                    //Get image stream to build HD image to show on slider.
                    ImageSource slideImage = await _imageService.BuildImageSource(mediaFile.Path);

                    //Build List of images to push to slider.
                    SliderSource.Add(new SliderImage() { ImageUrl = mediaFile.Path, RawImage = slideImage, IsResponseImage = false });
                }

                // Assigning through the property raises its notification, so the view picks up the
                // new copy that includes the added photo.
                ObservableSliderSource = new ObservableCollection<SliderImage>(SliderSource);
                PromptingForImageSlider = true;
                Show();
            }
            catch (Xamarin.Essentials.PermissionException)
            {
                // Ask user to go into settings because we can't ask for this permission programatically.                
                Logger.Error("Error getting permissions to use camera. Alerting user to fix in settings...");
                // Both permission exception types are handled the same way: the user confirms, and
                // the app's settings page opens only if they choose Settings.
                var result = await UserDialogs.Instance.ConfirmAsync("We need permission to use your camera. Please go to settings to grant permission.", null, AppResources.Settings, AppResources.CancelButton);
                if (result)
                {
                    CrossPermissions.Current.OpenAppSettings();
                }
            }
            catch (MediaPermissionException)
            {
                // Ask user to go into settings because we can't ask for this permission programatically.                
                Logger.Error("Error getting permissions to use camera. Alerting user to fix in settings...");
                var result = await UserDialogs.Instance.ConfirmAsync("We need permission to use your camera. Please go to settings to grant permission.", null, AppResources.Settings, AppResources.CancelButton);
                if (result)
                {
                    CrossPermissions.Current.OpenAppSettings();
                }
            }
            catch (Exception ex)
            {
                // Any other camera error is only logged; the user sees no message.
                Logger.Error("Error using camera: " + ex.Message);
            }
        }

        /// <summary>
        /// TaskSynchronizationStarted
        /// </summary>
        /// <param name="sender"></param>
        void TaskSynchronizationStarted(object sender = null)
        {
            // Marks the view model busy and publishes the sync status text.
            // TaskSynchronizationCompleted reverses these values.
            IsBusy = true;
            IsSynchronizing = true;
            OnPropertyChanged(nameof(IsSynchronizing));
            StatusMessage = "Synchronizing Tasks";
            OnPropertyChanged(nameof(StatusMessage));
        }

        /// <summary>
        /// TaskSynchronizationCompleted
        /// </summary>
        async void TaskSynchronizationCompleted()
        {
            // Declared async void, so Sync does not wait for it. IsBusy stays true until the extra
            // non-full Refresh below has finished.
            StatusMessage = "Tasks Synchronized.";
            OnPropertyChanged(nameof(StatusMessage));
            IsSynchronizing = false;
            OnPropertyChanged(nameof(IsSynchronizing));
            await Refresh();
            IsBusy = false;
        }

        public void ClearSelection()
        {
            // Raises the notification by hand, because SelectedTask is a plain auto-property.
            SelectedTask = null;
            OnPropertyChanged(nameof(SelectedTask));
        }

        /// <summary>
        /// Resets the photos, both text fields and the saved description. The collection is
        /// replaced through the field, so no notification is raised, and flags such as IsNewTask
        /// are left alone; callers set those and then call Show.
        /// </summary>
        public void ClearModal()
        {
            SliderSource = new List<SliderImage>();
            _ObservableSliderSource = new ObservableCollection<SliderImage>(SliderSource);
            CustomText = null;
            CustomTaskDescription = null;
            _lastEntryTaskDescription = null;
        }

        /// <summary>
        /// Only opens the modal. Text and photos left from an earlier modal remain, because only
        /// CancelTask and SubmitTask clear them.
        /// </summary>
        public async Task NewTask()
        {
            IsNewTask = true;
            Show();
        }


        public async Task CancelTask()
        {
            // close the modal window
            IsNewTask = false;
            // Clears the entered data before Show, so the next NewTask starts empty.
            ClearModal();
            Show();
        }

        public async Task SubmitTask()
        {
            if (_isSubmitted == true)
            {
                Logger.Info("SubmitTask() has already been selected. Returning.....");
                return;
            }
                       
            var newTask = new TaskMessage();
            // Uses the device's local clock, whereas photo file names use the network time.
            newTask.Date = DateTime.Now;
            newTask.Description = CustomTaskDescription;
            newTask.Title = CustomText;

            // Do Not Allow Saving without required fields.
            var titleColVal = newTask.Title?.Trim();
            var descriptionColVal = newTask.Description?.Trim();

            Logger.Info("Title Entered: [" + titleColVal + "]");
            Logger.Info("Description Entered: [" + descriptionColVal + "]");

            // Title and description must be non-empty after trimming, and there must be at least
            // one photo. For example, a title of three spaces trims to empty and fails. The alert
            // is not awaited, so the method returns at once and the modal keeps its entered
            // values.
            if (string.IsNullOrEmpty(titleColVal) || string.IsNullOrEmpty(descriptionColVal) || SliderSource.Count < 1)                                                                                    
            {
                Logger.Info("Title or Description is null or empty. Returning.");

                // Show generic message to user until we build something more dynamic.
                _dialogService?.DisplayAlertAsync(AppResources.TaskNewInputsRequired, null, AppResources.OkButtonLabel);
                return;
            }

            // Set only after validation passes, so a rejected attempt does not block later
            // submissions.
            _isSubmitted = true;

            try
            {
                _dialogService?.ShowLoading(AppResources.Syncing);

                try
                {
                    Logger.Info("Validating token prior to submitting a tasks.");
                    // Uses the same token policy as Refresh: only UnauthorizedAccessException
                    // signs the user out.
                    var valid = await _dataService.RefreshTokens(false, true);
                    Logger.Info($"Is token valid: {valid}");
                }
                catch (UnauthorizedAccessException uex)
                {
                    Logger.Error("Refresh failed while submitting a task to server! Tokens are invalid. Signing out. " + uex.Message);
                    Settings.ResetTokens();
                    ((App)Application.Current).DispatchAuthenticationChanged(false, false);
                    // Cleared so submission can run again after the user signs back in; the modal
                    // contents are kept on this path.
                    _isSubmitted = false;
                    _dialogService?.HideLoading();
                    return;
                }

                // Submit
                await _taskService.PushTaskEntry(newTask, SliderSource);
            }
            catch (Exception ex)
            {
                Logger.Error("Error saving Response. Text: " + CustomText + ", Description: " + CustomTaskDescription + ", Error: " + ex.Message);
                _dialogService?.DisplayAlertAsync(AppResources.TimedLogsSaveError, null, AppResources.OkButtonLabel);
            }

            // Reached after both a successful push and a caught failure.
            IsNewTask = false;
            _isSubmitted = false;

            _dialogService?.HideLoading();
            ClearModal();
            Show();
        }

        /// <summary>
        /// Hides the slider only; the captured photos stay in both lists.
        /// </summary>
        public async Task CloseWindow()
        {
            PromptingForImageSlider = false;
            Show();
        }

        /// <summary>
        /// Removes the item from the bound collection, then rebuilds SliderSource from it so the
        /// two lists match. For example, with three photos, deleting the second leaves the first
        /// and third in both. An item that is not present leaves both lists unchanged.
        /// </summary>
        public async Task DeleteImage(SliderImage current)
        {
            ObservableSliderSource.Remove(current);
            SliderSource = new List<SliderImage>();

            foreach (SliderImage image in ObservableSliderSource)
            {
                SliderSource.Add(image);
            }

            Show();
        }

        private async Task ExecuteSaveTaskDescription()
        {
            // Remembered so that the next PromptForTaskDescription can pre-fill the field with it.
            _lastEntryTaskDescription = CustomTaskDescription;
            PromptingForTaskDecription = false;
            Show();
        }

        /// <summary>
        /// Calls Refresh with false, so tasks are reloaded from local storage without contacting
        /// the server, between the started and completed status updates.
        /// </summary>
        private async Task Sync()
        {
            Logger.Info("Started full sync (in foreground).");
            TaskSynchronizationStarted();

            try
            {
                _dialogService?.ShowLoading(AppResources.Syncing);
                Logger.Info("Task sync completed.");
                await Refresh(false);
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while doing a full sync after checklist completion. " + ex.Message);
            }
            finally
            {
                // Hide whatever else
                _dialogService?.HideLoading();
            }

            // Not awaited, because the method returns void. Sync therefore returns while the
            // second refresh is still running.
            TaskSynchronizationCompleted();
        }
        
        /// <summary>
        /// Only delegates to the base class; the authentication subscription made in the
        /// constructor stays in place.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
        }
    }
}
