/*
 * Drives a screen where the user records a corrective action for a checklist item or an assessment
 * question by choosing options, typing free text and taking photos. Init, or AssessmentInit in
 * assessment mode, loads the item, its value and the option rows, and can preselect choices from
 * the last saved entry. Commands and methods then change SelectedOptions, CustomText and the photo
 * lists, and set the Prompting flags that choose which panel is open. Show raises change
 * notifications for the bound properties, so it runs after most changes. ExecuteSaveClicked
 * validates the input, then Save builds a ';'-joined text, uploads the photos and writes through
 * the assessment or checklist service, while isSaving blocks selection, retry and a second save.
 */
using AlnoVio.Core;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using AlnoVio.Core.Models;
using System.Threading.Tasks;
using System.Linq;
using AlnoVio.Core.Resources;
using AlnoVio.Cross.Controls;
using AlnoVio.Cross.Presenters;
using AlnoVio.Logging;
using AlnoVio.Core.Services;
using AlnoVio.Core.Contracts.Services;
using Plugin.Permissions;
using PCLStorage;
using AlnoVio.Cross.Services;
using Acr.UserDialogs;
using Plugin.Media;
using Plugin.Media.Abstractions;

namespace AlnoVio.Cross.ViewModels
{
    /// <summary>
    /// Everything here runs in one of two modes. Init sets up checklist mode, and AssessmentInit
    /// sets up assessment mode with IsAssessment true. Save picks its service from
    /// ChecklistItem.IsAssessment.
    /// </summary>
    public class CorrectiveActionViewModel : BaseViewModel
    {
        /// <summary>
        /// Checklist data is read and written through _checklistService and assessment data through
        /// _assessmentService. SavePhoto uses the assessment service in both modes.
        /// </summary>
        private readonly IAssessmentService _assessmentService;
        private readonly IChecklistService _checklistService;
        private readonly ISettingsService _settingsService;
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Save uses _taskService to push the photo list before it writes the corrective action.
        /// </summary>
        private readonly ICustomerTaskResponseService _taskService;

        private readonly IStringService _strings;

        /// <summary>
        /// Each command is created on first read and then cached, so every binding gets the same
        /// instance.
        /// </summary>
        private IAsyncCommand _selectOptionCommand;
        private IAsyncCommand _saveTextEntryCommand;
        private IAsyncCommand _addPhotoCommand;

        /// <summary>
        /// These flags choose the overlay the page shows: the text prompt, the photo slider or the
        /// option list. CloseWindow clears them, and each setter raises its own notification.
        /// </summary>
        private bool _promptForTextEntry;
        private bool _promptForImageSlider;
        private bool _promptForCorrectives;

        /// <summary>
        /// The getters that read these fields recompute them on every read, so each field only
        /// caches the last computed value. Nothing notifies the view when the underlying data
        /// changes, so Show has to raise these properties.
        /// </summary>
        private bool _hasComments;
        private bool _hasPhotos;
        private bool _hasCorrectivesSelected;
        private int _photoCount;
        private int _correctivesCount;

        /// <summary>
        /// _lastEntryText is the text that PromptForTextEntry puts back into CustomText. Init,
        /// AssessmentInit and ExecuteSaveTextEntry fill it.
        /// </summary>
        private string _lastEntryCustomText;
        private string _lastEntryText;

        /// <summary>
        /// SliderSource is the working photo list that Save uploads and ExecuteSaveClicked counts.
        /// ObservableSliderSource is the bound copy. Each add rebuilds the copy from this list, and
        /// DeleteImage rebuilds this list from the copy, so every change must pass from one list to
        /// the other.
        /// </summary>
        protected IList<SliderImage> SliderSource;

        private ObservableCollection<SliderImage> _ObservableSliderSource;

        public event CorrectiveActionCompleted OnCorrectiveActionCompleted;
        public event CorrectiveActionCanceled OnCorrectiveActionCanceled;

        /// <summary>
        /// These services come from the service locator when the object is created, not through the
        /// constructor. _timeService supplies the time used in new photo file names.
        /// </summary>
        public ITimeService _timeService = ServiceLocator.Current.Resolve<ITimeService>();
        public IImageService _imageService = ServiceLocator.Current.Resolve<IImageService>();


        public  IFileSystemService _fileSystemService = ServiceLocator.Current.Resolve<IFileSystemService>();
        /// <summary>
        /// The name holds the year, month, day, hour, minute and second of the given time. Seconds
        /// are the finest part, so two captures within one second get the same name.
        /// </summary>
        public const string ImageFilenameFormat = "IMG_{0:yyyyMMdd-HHmmss}.jpeg";
        /// <summary>
        /// When _lastEntryPhotoPath is set, HasPhoto and PhotoPath use it before anything on
        /// NewValue.
        /// </summary>
        private string _lastEntryPhotoPath;
        /// <summary>
        /// AddPhoto sets _newPhotoPath to the newest captured photo. SavePhoto writes it to the
        /// draft entry and to ChecklistItem.AddPhoto.
        /// </summary>
        private string _newPhotoPath;

        /// <summary>
        /// Holds one selectable row per corrective action, plus a row for TextOption when
        /// other-text entry is allowed. Init and AssessmentInit append to it without clearing it
        /// first.
        /// </summary>
        public ObservableCollection<SelectableListViewItem<CorrectiveActionOption>> Options { get; set; }  = new ObservableCollection<SelectableListViewItem<CorrectiveActionOption>>();

        private string _retryText;
        private bool _canRetry;

        private bool _isAssessment;
        private bool _allowCorrectiveText;
        private bool _allowCorrectiveImage;
        private bool _shouldRequireText;
        private bool _shouldRequireImage;
        private bool _hasTaskMixins;
        private bool _isTaskGenerator;

        private string _caTitle;
        private string _selectCorrectivesAlias;
        private bool _onLocation;
        /// <summary>
        /// The chosen option objects, in the order they were chosen. The IsSelected flags on the
        /// rows in Options are kept in step with this list by hand in Init, AssessmentInit and
        /// ExecuteSelectOptionCommand.
        /// </summary>
        private List<CorrectiveActionOption> _selectedOptions;
        private bool _noOptions;
        private bool _yesOptions;

        /// <summary>
        /// isSaving is true only while ExecuteSaveClicked awaits Save. The selection command, retry
        /// and further save attempts check it.
        /// </summary>
        private bool isSaving;

        /// <summary>
        /// Starts in checklist mode with no selection, an empty photo list and a non-null
        /// CustomText. YesOptions starts true and NoOptions false until Init finds no options.
        /// Everything that depends on an item waits for Init or AssessmentInit.
        /// </summary>
        public CorrectiveActionViewModel
        (
            ISettingsService settingsService,
            IChecklistService checklistService,
            IDialogService dialogService,
            IStringService stringService,
            IAssessmentService assessmentService,
            ICustomerTaskResponseService taskService
        ) : base(settingsService)
        {
            _assessmentService = assessmentService;
            _checklistService = checklistService;
            _dialogService = dialogService;
            _strings = stringService;

            this.IsAssessment = false;

            this.OnLocation = false;
            this.CATitle = AppResources.CorrectiveActionPageTitle;
            this.SelectCorrectivesAlias = AppResources.SelectCorrectivesButton;
            this.SelectedOptions = new List<CorrectiveActionOption>();
            this.NoOptions = false;
            this.YesOptions = true;
            // TextOption and SkipOption are created once and later matched with == and Contains in
            // Save, IsValid, CloseWindow and the selection command, so they must not be replaced
            // by equal copies.
            this.TextOption = new CorrectiveActionOption("\uF040", AppResources.CorrectiveActionOtherTitle, null);
            this.SkipOption = new CorrectiveActionOption(null, AppResources.CorrectiveActionNoActionTitle, null);
            this.SliderSource = new List<SliderImage>();
            // The bound copy starts as a separate collection built from the empty working list.
            this.ObservableSliderSource = new ObservableCollection<SliderImage>(SliderSource);

            PromptingForTextEntry = false;
            PromptingForImageSlider = false;
            // No code here has set _lastEntryCustomText yet, so the fallback applies and
            // CustomText starts as an empty string rather than null.
            CustomText = _lastEntryCustomText ?? "";

            _taskService = taskService;

            isSaving = false;
        }

        public IAsyncCommand SelectOptionCommand
        {
            get
            {
                // The command passes the tapped row, not just its option, so
                // ExecuteSelectOptionCommand can flip that row's IsSelected flag.
                return _selectOptionCommand ?? (_selectOptionCommand =
                    new AsyncCommand<SelectableListViewItem<CorrectiveActionOption>>(
                        ExecuteSelectOptionCommand, this));
            }
        }

        public IAsyncCommand SaveTextEntryCommand
        {
            get
            {
                return _saveTextEntryCommand ?? (_saveTextEntryCommand =
                    new AsyncCommand(
                        ExecuteSaveTextEntry, this));
            }
        }

        public IAsyncCommand AddPhotoCommand
        {
            get
            {
                return _addPhotoCommand ?? (_addPhotoCommand =
                    new AsyncCommand(
                        AddPhoto, this));
            }
        }

        /// <summary>
        /// Reopens the text panel. Text saved earlier replaces whatever CustomText holds now, and
        /// with no saved text the current CustomText stays. Show then pushes CustomText, which
        /// raises no notification of its own.
        /// </summary>
        public void PromptForTextEntry()
        {
            Logger.Info("Prompting user for a task description...");
            if (!String.IsNullOrWhiteSpace(_lastEntryText))
            {
                Logger.Info("Pre-populating with text description from last entry...");
                CustomText = _lastEntryText;
            }
            PromptingForTextEntry = true;
            Show();
        }

        public bool PromptingForTextEntry
        {
            get { return _promptForTextEntry; }
            set
            {
                _promptForTextEntry = value;
                OnPropertyChanged("PromptingForTextEntry");
            }
        }

        public bool PromptingForImageSlider
        {
            get { return _promptForImageSlider; }
            set
            {
                _promptForImageSlider = value;
                OnPropertyChanged("PromptingForImageSlider");
            }
        }

        public bool PromptingForCorrectives
        {
            get { return _promptForCorrectives; }
            set
            {
                _promptForCorrectives = value;
                OnPropertyChanged("PromptingForCorrectives");
            }
        }

        /// <summary>
        /// True for any non-empty CustomText, including plain spaces, because only null and ""
        /// count as empty here.
        /// </summary>
        public bool HasComments
        {
            get
            {
                _hasComments = !String.IsNullOrEmpty(CustomText);
                return _hasComments;
            }
        }

        /// <summary>
        /// A null bound list counts as having no photos, as it does in PhotoCount.
        /// </summary>
        public bool HasPhotos
        {
            get
            {
                _hasPhotos = ObservableSliderSource != null && ObservableSliderSource.Count > 0;


                return _hasPhotos;
            }
        }

        public bool HasCorrectivesSelected
        {
            get
            {
                _hasCorrectivesSelected = SelectedOptions != null && SelectedOptions.Count > 0;
                return _hasCorrectivesSelected;
            }
        }

        public int PhotoCount
        {
            get
            {
                _photoCount = ObservableSliderSource != null ? ObservableSliderSource.Count : 0;
                return _photoCount;
            }

        }

        public int CorrectivesCount
        {
            get
            {
                _correctivesCount = SelectedOptions != null ? SelectedOptions.Count : 0;
                return _correctivesCount;
            }
        }

        /// <summary>
        /// CustomText raises no change notification, so code that sets it calls Show afterwards to
        /// update the view and HasComments.
        /// </summary>
        public string CustomText { get; set; }

        public ObservableCollection<SliderImage> ObservableSliderSource
        {
            get { return _ObservableSliderSource; }
            set
            {
                _ObservableSliderSource = value;
                OnPropertyChanged("ObservableSliderSource");
            }
        }

        /// <summary>
        /// The name is built from the network time on each read, so every read can give a new name.
        /// </summary>
        public string NewFileName
        {
            get
            {
                return string.Format(ImageFilenameFormat, _timeService.NetworkTime);
            }
        }

        /// <summary>
        /// The SavePhotosToDevice setting is read on every access and defaults to false, so a
        /// change takes effect on the next capture.
        /// </summary>
        bool _savePhotosToAlbum
        {
            get
            {
                return ServiceLocator.Current.Settings.GetBool("SavePhotosToDevice", false);
            }
        }

        /// <summary>
        /// The options are built fresh on every read, so each capture gets a new file name from
        /// NewFileName. With PhotoSize.MaxWidthHeight and 1024, Plugin.Media scales the photo so
        /// that its longer side is at most 1024 pixels.
        /// </summary>
        StoreCameraMediaOptions DefaultMediaOptions
        {
            get
            {
                return new StoreCameraMediaOptions
                {
                    DefaultCamera = CameraDevice.Rear,
                    Directory = "Brirevan_Temp",
                    Name = NewFileName,
                    PhotoSize = PhotoSize.MaxWidthHeight,
                    MaxWidthHeight = 1024,
                    SaveToAlbum = _savePhotosToAlbum
                };
            }
        }

        /// <summary>
        /// A path from the last entry wins. Otherwise the result is true only when NewValue is a
        /// PhotoChecklistValue with a non-empty PhotoPath, so any other kind of value, or a null
        /// one, gives false.
        /// </summary>
        public bool HasPhoto
        {
            get
            {
                if (!String.IsNullOrEmpty(_lastEntryPhotoPath))
                {
                    return true;
                }

                PhotoChecklistValue newPhotoValue = NewValue as PhotoChecklistValue;

                if (newPhotoValue == null)
                {
                    return false;
                }

                if (string.IsNullOrEmpty(newPhotoValue.PhotoPath))
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Uses the same precedence as HasPhoto. A PhotoChecklistValue's PhotoPath is returned as
        /// it is and may be null, while a value of another kind gives string.Empty.
        /// </summary>
        public string PhotoPath
        {
            get
            {
                if (!String.IsNullOrEmpty(_lastEntryPhotoPath))
                {
                    return _lastEntryPhotoPath;
                }

                PhotoChecklistValue newPhotoValue = NewValue as PhotoChecklistValue;

                if (newPhotoValue == null)
                {
                    return string.Empty;
                }

                return newPhotoValue.PhotoPath;
            }
        }

        /// <summary>
        /// Captures one photo and adds it to the slider, opens the slider panel, then SavePhoto
        /// records the new path. On iOS the NativeMedia gallery is used after a camera permission
        /// request, and the file is copied into the corrective image folder. Other platforms use
        /// Plugin.Media with DefaultMediaOptions. Every early return leaves both photo lists and
        /// all prompts as they were.
        /// </summary>
        public async Task AddPhoto()
        {
            Logger.Info("Take photo clicked");

            try
            {
                if (Xamarin.Forms.Device.iOS == Xamarin.Forms.Device.RuntimePlatform)
                {
                    // When capture is unsupported the method returns without any message to the
                    // user.
                    var mediaSupported = NativeMedia.MediaGallery.CheckCapturePhotoSupport();
                    if (!mediaSupported)
                    {
                        return;
                    }

                    // A refusal here also returns silently. Only an exception thrown by the
                    // permission request reaches the settings prompt below.
                    var status = await Xamarin.Essentials.Permissions.RequestAsync<Xamarin.Essentials.Permissions.Camera>();
                    if (status != Xamarin.Essentials.PermissionStatus.Granted)
                    {
                        return;
                    }

                    var mediaFile = await NativeMedia.MediaGallery.CapturePhotoAsync();
                    if (mediaFile == null)
                    {
                        Logger.Error("MediaPicker returned null object.");
                        return;
                    }

                    // The captured file is copied into the corrective image folder, and the path
                    // of that copy is what the slider and the entry store.
                    IFolder imagerFolder = await _fileSystemService.GetCorrectiveImageSubFolder();

                    Logger.Info("imagerFolder: " + imagerFolder.Path);

                    // LoadPhotoAsync returns the stored path. A null result means the copy failed,
                    // and the next check stops there.
                    PhotoPathFromPicker = await _imageService.LoadPhotoAsync(mediaFile, imagerFolder.Path);

                    if (PhotoPathFromPicker == null)
                    {
                        Logger.Error("PhotoPathFromPicker encountered an issue... FilePath: " + PhotoPathFromPicker + " - FileName: " + mediaFile.NameWithoutExtension);
                        return;
                    }

                    // On iOS, AddPhoto keeps the earlier photos and appends the new one, as the
                    // Plugin.Media branch does.
                    SliderSource = new List<SliderImage>(SliderSource);

                    var imageSource = await _imageService.BuildImageSource(mediaFile);
                    SliderSource.Add(new SliderImage
                    {
                        ImageUrl = PhotoPathFromPicker,
                        RawImage = imageSource,
                        IsResponseImage = false
                    });

                    // NewValue must already be set by Init. If it is null, the next line throws,
                    // the general catch below logs it, and the photo is never shown.
                    _newPhotoPath = PhotoPathFromPicker;
                    NewValue.AddPhotoId = PhotoPathFromPicker;
                }
                else
                {
                    // Both checks must pass. With a camera that cannot take photos, or no camera,
                    // the method only logs and returns.
                    if (CrossMedia.Current.IsTakePhotoSupported && CrossMedia.Current.IsCameraAvailable)
                    {
                        Logger.Info("Camera is supported.");
                        // The awaits resume on the calling context, so the code that follows,
                        // including property change notifications, stays on the UI thread.
                        await CrossMedia.Current.Initialize();

                        // Plugin.Media returns null when the user cancels the camera, so a cancel
                        // ends here without any change.
                        var mediaFile = await CrossMedia.Current.TakePhotoAsync(DefaultMediaOptions);

                        if (mediaFile == null)
                        {
                            Logger.Error("MediaFile encountered an issue...");
                            return;
                        }

                        // On this branch the preview is built from the saved file path, while the
                        // iOS branch builds it from the media file object.
                        var imageSource = await _imageService.BuildImageSource(mediaFile.Path);
                        
                        var anImageSource = imageSource;
                        SliderSource.Add(new SliderImage
                        {
                            ImageUrl = mediaFile.Path,
                            RawImage = anImageSource,
                            IsResponseImage = false
                        });

                        _newPhotoPath = mediaFile.Path;

                        NewValue.AddPhotoId = mediaFile.Path;

                    }
                    else
                    {
                        Logger.Info("Camera is not supported.");
                        return;
                    }
                }

                // A new bound collection replaces the old one instead of being added to, so the
                // setter raises ObservableSliderSource and the view rebinds.
                ObservableSliderSource = new ObservableCollection<SliderImage>(SliderSource);

                PromptingForImageSlider = true;

                // SavePhoto reads _newPhotoPath, so it must run after the branch above has set it.
                await SavePhoto();

                Show();
            }
            catch (Xamarin.Essentials.PermissionException e)
            {
                Logger.Error("Error getting permissions to use camera. Alerting user to fix in settings...");

                var userWantsSettings = await UserDialogs.Instance.ConfirmAsync("We need permission to use your camera. Please go to settings to grant permission.", null, AppResources.Settings, AppResources.CancelButton);
                if (userWantsSettings)
                {
                    CrossPermissions.Current.OpenAppSettings();
                }
            }
            catch (MediaPermissionException e)
            {
                Logger.Error("Error getting permissions to use camera. Alerting user to fix in settings...");

                var userWantsSettings = await UserDialogs.Instance.ConfirmAsync("We need permission to use your camera. Please go to settings to grant permission.", null, AppResources.Settings, AppResources.CancelButton);
                if (userWantsSettings)
                {
                    CrossPermissions.Current.OpenAppSettings();
                }
            }
            catch (Exception e)
            {
                Logger.Error("Error using camera: " + e.Message);
                return;
            }
        }

        /// <summary>
        /// Opens the photo slider without changing any data. Show refreshes the counts the slider
        /// shows.
        /// </summary>
        public void ViewGallery()
        {
            PromptingForImageSlider = true;
            Show();
        }

        public void SelectCorrectives()
        {
            PromptingForCorrectives = true;
            Show();
        }

        /// <summary>
        /// The iOS branches set this to the stored copy's path. It stays null when the copy fails.
        /// </summary>
        public string PhotoPathFromPicker { get; set; }
        /// <summary>
        /// Uses the same capture flow as AddPhoto but only adds to the slider. It does not set
        /// _newPhotoPath or NewValue.AddPhotoId and does not call SavePhoto, so the photo lives
        /// only in SliderSource until Save uploads it. Unlike AddPhoto's iOS branch, it appends to
        /// the current SliderSource list without copying it first.
        /// </summary>
        public async Task AddPhotos()

        {

            Logger.Info("Take photo clicked");

            try
            {
                if (Xamarin.Forms.Device.iOS == Xamarin.Forms.Device.RuntimePlatform)
                {
                    var mediaSupported = NativeMedia.MediaGallery.CheckCapturePhotoSupport();
                    if (!mediaSupported)
                    {
                        return;
                    }

                    var status = await Xamarin.Essentials.Permissions.RequestAsync<Xamarin.Essentials.Permissions.Camera>();
                    if (status != Xamarin.Essentials.PermissionStatus.Granted)
                    {
                        return;
                    }

                    var mediaFile = await NativeMedia.MediaGallery.CapturePhotoAsync();
                    if (mediaFile == null)
                    {
                        Logger.Error("MediaPicker returned null object.");
                        return;
                    }

                    IFolder imagerFolder = await _fileSystemService.GetCorrectiveImageSubFolder();

                    Logger.Info("imagerFolder: " + imagerFolder.Path);

                    PhotoPathFromPicker = await _imageService.LoadPhotoAsync(mediaFile, imagerFolder.Path);

                    if (PhotoPathFromPicker == null)
                    {
                        Logger.Error("PhotoPathFromPicker encountered an issue... FilePath: " + PhotoPathFromPicker + " - FileName: " + mediaFile.NameWithoutExtension);
                        return;
                    }

                    var imageSource = await _imageService.BuildImageSource(mediaFile);
                    SliderSource.Add(new SliderImage
                    {
                        ImageUrl = PhotoPathFromPicker,
                        RawImage = imageSource,
                        IsResponseImage = false
                    });
                }
                else
                {
                    if (CrossMedia.Current.IsTakePhotoSupported && CrossMedia.Current.IsCameraAvailable)
                    {
                        Logger.Info("Camera is supported.");
                        await CrossMedia.Current.Initialize();

                        var mediaFile = await CrossMedia.Current.TakePhotoAsync(DefaultMediaOptions);

                        if (mediaFile == null)
                        {
                            Logger.Error("MediaFile encountered an issue...");
                            return;
                        }

                        var imageSource = await _imageService.BuildImageSource(mediaFile.Path);
                        
                        var anImageSource2 = imageSource;
                        SliderSource.Add(new SliderImage
                        {
                            ImageUrl = mediaFile.Path,
                            RawImage = anImageSource2,
                            IsResponseImage = false
                        });


                    }
                    else
                    {
                        Logger.Info("Camera is not supported.");
                        return;
                    }
                }

                ObservableSliderSource = new ObservableCollection<SliderImage>(SliderSource);

                PromptingForImageSlider = true;

                Show();
            }
            catch (Xamarin.Essentials.PermissionException e)
            {
                Logger.Error("Error getting permissions to use camera. Alerting user to fix in settings...");

                var userWantsSettings = await UserDialogs.Instance.ConfirmAsync("We need permission to use your camera. Please go to settings to grant permission.", null, AppResources.Settings, AppResources.CancelButton);
                if (userWantsSettings)
                {
                    CrossPermissions.Current.OpenAppSettings();
                }
            }
            catch (MediaPermissionException e)
            {
                Logger.Error("Error getting permissions to use camera. Alerting user to fix in settings...");

                var userWantsSettings = await UserDialogs.Instance.ConfirmAsync("We need permission to use your camera. Please go to settings to grant permission.", null, AppResources.Settings, AppResources.CancelButton);
                if (userWantsSettings)
                {
                    CrossPermissions.Current.OpenAppSettings();
                }
            }
            catch (Exception e)
            {
                Logger.Error("Error using camera: " + e.Message);
                return;
            }

        }

        public string RetryText
        {
            get { return _retryText; }
            set
            {
                _retryText = value;
                OnPropertyChanged("RetryText");
            }
        }

        /// <summary>
        /// The setter raises no notification. Init sets CanRetry before its Show, and Show raises
        /// CanRetry.
        /// </summary>
        public bool CanRetry
        {
            get { return _canRetry; }
            set
            {
                _canRetry = value;
            }
        }

        /// <summary>
        /// The limit is Checklist.AllowedRetries when a checklist is loaded, otherwise the
        /// CorrectiveActionRetryLimit setting with a default of 3. RetryCount is subtracted and the
        /// result is floored at zero. For example, a limit of 3 with RetryCount 1 gives 2, and
        /// RetryCount 5 gives 0. With no ChecklistItem the result is 0.
        /// </summary>
        public int RetriesRemaining
        {
            get
            {
                if (ChecklistItem == null)
                {
                    return 0;
                }

                int retriesAllowed = 0;

                if (Checklist != null)
                {
                    retriesAllowed = Checklist.AllowedRetries;
                }
                else
                {
                    retriesAllowed = Settings.GetInt("CorrectiveActionRetryLimit", 3);
                }

                return Math.Max(0, (retriesAllowed - ChecklistItem.RetryCount));
            }
        }

        public bool IsAssessment
        {
            get { return _isAssessment; }
            set
            {
                _isAssessment = value;
                OnPropertyChanged("IsAssessment");
            }
        }

        public bool AllowCorrectiveText
        {
            get { return _allowCorrectiveText; }
            set
            {
                _allowCorrectiveText = value;
                OnPropertyChanged("AllowCorrectiveText");
            }
        }

        public bool AllowCorrectiveImage
        {
            get { return _allowCorrectiveImage; }
            set
            {
                _allowCorrectiveImage = value;
                OnPropertyChanged("AllowCorrectiveImage");
            }
        }

        /// <summary>
        /// ShouldRequireText is only true when text is allowed. ExecuteSaveClicked rejects the save
        /// while it is true and CustomText is null or empty.
        /// </summary>
        public bool ShouldRequireText
        {
            get { return _shouldRequireText; }
            set
            {
                _shouldRequireText = value;
                OnPropertyChanged("ShouldRequireText");
            }
        }

        /// <summary>
        /// ExecuteSaveClicked rejects the save while this is true and SliderSource is empty.
        /// </summary>
        public bool ShouldRequireImage
        {
            get { return _shouldRequireImage; }
            set
            {
                _shouldRequireImage = value;
                OnPropertyChanged("ShouldRequireImage");
            }
        }

        /// <summary>
        /// When true, Save takes the single-selection branch even on checklists that allow several
        /// selections.
        /// </summary>
        public bool HasTaskMixins
        {
            get { return _hasTaskMixins; }
            set
            {
                _hasTaskMixins = value;
                OnPropertyChanged("HasTaskMixins");
            }
        }

        /// <summary>
        /// A task generator lets the selection command toggle rows one by one, as multi-select
        /// does.
        /// </summary>
        public bool IsTaskGenerator
        {
            get { return _isTaskGenerator; }
            set
            {
                _isTaskGenerator = value;
                OnPropertyChanged("IsTaskGenerator");
            }
        }

        /// <summary>
        /// Always true in assessment mode. In checklist mode it needs the checklist's
        /// AllowMultiCorrectiveActionSelections flag, so with no Checklist loaded it is false.
        /// </summary>
        public bool CanSelectMultipleOptions
        {
            get
            {
                return Checklist?.AllowMultiCorrectiveActionSelections == true || IsAssessment;

            }
        }

        public Checklist Checklist { get; private set; }

        /// <summary>
        /// ChecklistItem and NewValue are set only by Init or AssessmentInit. Save, SavePhoto and
        /// AddPhoto read them without null checks, apart from a few null-conditional reads.
        /// </summary>
        private ChecklistItem ChecklistItem { get; set; }
        private ChecklistItemEntry LastEntry { get; set; }
        private IChecklistValue NewValue { get; set; }

        public string ChecklistItemName
        {
            get { return ChecklistItem?.Name ?? string.Empty; }
        }

        public string DisplayValue
        {
            get { return NewValue?.DisplayValue ?? String.Empty; }
        }

        /// <summary>
        /// Gives Unknown until NewValue is set.
        /// </summary>
        public InSpecStatus IsInSpec
        {
            get { return NewValue?.IsInSpec ?? InSpecStatus.Unknown; }
        }

        //assessment
        public Core.Models.Assessment.Assessment Assessment { get; private set; }

        /// <summary>
        /// Neither this setter nor Show raises a notification for CATitle, so it has to be set
        /// before the view first reads it.
        /// </summary>
        public string CATitle
        {
            get { return _caTitle; }
            set { _caTitle = value; }
        }

        /// <summary>
        /// The setter raises no notification, but Show raises SelectCorrectivesAlias, so
        /// AssessmentInit's new value reaches the view on its final Show.
        /// </summary>
        public string SelectCorrectivesAlias
        {
            get { return _selectCorrectivesAlias; }
            set { _selectCorrectivesAlias = value; }
        }

        public bool OnLocation
        {
            get { return _onLocation; }
            set
            {
                _onLocation = value;
                OnPropertyChanged("OnLocation");
            }
        }

        public List<CorrectiveActionOption> SelectedOptions
        {
            get { return _selectedOptions; }
            set
            {
                _selectedOptions = value;
                OnPropertyChanged("SelectedOptions");
            }
        }

        /// <summary>
        /// Always true in assessment mode. In checklist mode it follows the checklist's
        /// AllowReuseCorrectiveActionSelections flag.
        /// </summary>
        public bool PreselectOptionsFromLastEntry
        {
            get
            {
                return Checklist?.AllowReuseCorrectiveActionSelections == true ||
                       IsAssessment;
            }
        }

        public CorrectiveActionOption TextOption { get; private set; }
        public CorrectiveActionOption SkipOption { get; private set; }

        /// <summary>
        /// NoOptions and YesOptions are kept as opposites. Only Init flips them, when it builds no
        /// rows.
        /// </summary>
        public bool NoOptions
        {
            get { return _noOptions; }
            set
            {
                _noOptions = value;
                OnPropertyChanged("NoOptions");
            }
        }

        public bool YesOptions
        {
            get { return _yesOptions; }
            set
            {
                _yesOptions = value;
                OnPropertyChanged("YesOptions");
            }
        }

        /// <summary>
        /// Sets up checklist mode, or hands off to AssessmentInit when isAssessment is true. It
        /// reads the text and image flags from the item, loads the Checklist, can preselect from
        /// the last saved entry, builds Options, sets the retry text and calls Show. The item must
        /// not be null, and the checklist lookup must return one, because
        /// Checklist.AddOtherCorrective is read without a check.
        /// </summary>
        public void Init(ChecklistItem item, IChecklistValue checklistValue, bool isAssessment = false, bool isDraftSummary = false)
        {
            if (isAssessment)
            {
                IsAssessment = true;
                AssessmentInit(item, checklistValue, isDraftSummary);
                return;
            }
            ChecklistItem = item;
            NewValue = checklistValue;
            // ChecklistItem is the same object as item, so when the records are null this always
            // gives it a new empty list.
            if (ChecklistItem.RetryRecords == null)
            {
                ChecklistItem.RetryRecords = item.RetryRecords ?? new List<RetryRecord>();
            }

            Checklist = _checklistService.GetChecklist(item.ChecklistId);

            AllowCorrectiveText = ChecklistItem?.CorrectiveActionText == true;
            AllowCorrectiveImage = ChecklistItem?.CorrectiveActionImage == true;
            // A requirement only counts when the matching kind of input is allowed, so an item
            // that requires text but does not allow it ends with ShouldRequireText false.
            ShouldRequireText = AllowCorrectiveText ? ChecklistItem?.CorrectiveActionTextRequired == true : false;
            ShouldRequireImage = AllowCorrectiveImage ? ChecklistItem?.CorrectiveActionImageRequired == true : false;
            HasTaskMixins = AllowCorrectiveText || AllowCorrectiveImage;
            IsTaskGenerator = ChecklistItem?.TaskCreator == true;

            string[] selectedOptions = null;

            if (PreselectOptionsFromLastEntry)
            {
                ChecklistItemEntry lastEntry = _checklistService.GetLastSavedChecklistEntry(item.Id);
                if (lastEntry != null)
                {
                    if (CanSelectMultipleOptions)
                    {
                        // Multi-select entries are stored as Save writes them: descriptions joined
                        // by ';' with the custom text last. So the last piece becomes the prefill
                        // text. For example, "Cleaned;Replaced;seal ok" selects Cleaned and
                        // Replaced and remembers "seal ok".
                        selectedOptions = lastEntry.CorrectiveActionResponse?.Split(';');
                        _lastEntryText = selectedOptions?.LastOrDefault();
                    }
                    else
                    {
                        // In single-select mode the array holds one external id string, which may
                        // be null, and it is matched against ExternalId below.
                        selectedOptions = new string[] { lastEntry.SelectedCorrectiveActionExternalId?.ToString() };
                    }
                }
            }

            var corrections = _checklistService.GetCorrectiveActions(ChecklistItem.DefinitionId);


            foreach (var ca in corrections)
            {
                var option = new SelectableListViewItem<CorrectiveActionOption>
                {
                    Item = new CorrectiveActionOption(ca)
                };

                // && binds tighter than ||. A row is selected when multi-select is on and its
                // description is among the pieces, or in either mode when the first piece equals
                // its external id. For example, the array {"42"} selects the option whose
                // ExternalId is 42.
                option.IsSelected = CanSelectMultipleOptions && selectedOptions != null && selectedOptions.Contains(ca.Description) ||
                                     selectedOptions?[0] == ca.ExternalId.ToString();

                if (option.IsSelected)
                {
                    SelectedOptions.Add(option.Item);
                }

                Options.Add(option);
            }

            bool showOtherCA = false;
            // The checklist's own AddOtherCorrective value wins. The
            // CorrectiveActionAllowTextEntry setting is used only when that value is null.
            if (Checklist.AddOtherCorrective != null)
            {
                showOtherCA = (bool)Checklist.AddOtherCorrective;
            }
            else
            {
                showOtherCA = Settings.GetBool("CorrectiveActionAllowTextEntry");
            }
            if (showOtherCA)
            {
                var option = new SelectableListViewItem<CorrectiveActionOption>
                {
                    Item = TextOption
                };
                // The text row is preselected only when TextOption's description appears among the
                // pieces from the last entry.
                option.IsSelected = selectedOptions?.Contains(TextOption.Description) ?? false;

                if (option.IsSelected)
                {
                    SelectedOptions.Add(option.Item);
                }

                Options.Add(option);
            }

            if (!Options.Any())
            {
                NoOptions = true;
                YesOptions = false;
            }

            string retryText = string.Empty;
            int allowedRetries = Checklist.AllowedRetries;

            // With no retries allowed the button shows the not-allowed text. Otherwise the
            // remaining count is appended, so two retries left give RetryButtonText followed by "
            // (2)".
            if (allowedRetries == 0)
            {
                retryText = AppResources.RetryNotAllowedButtonText;
            }
            else
            {
                retryText = AppResources.RetryButtonText + string.Format(" ({0})", RetriesRemaining);
            }

            CanRetry = RetriesRemaining > 0;
            // Guards against an empty resource string by falling back to the not-allowed text.
            RetryText = String.IsNullOrEmpty(retryText)
                ? AppResources.RetryNotAllowedButtonText
                : retryText;

            Show();
        }

        /// <summary>
        /// Sets up assessment mode. Because the method is async void, Init cannot await it, and
        /// control goes back to Init as soon as an image load awaits. The option list and the final
        /// Show then come after all saved images have loaded. Unlike Init, it never adds the
        /// TextOption row.
        /// </summary>
        public async void AssessmentInit(ChecklistItem item, IChecklistValue checklistValue, bool isDraftSummary)
        {
            ChecklistItem = item;
            NewValue = checklistValue;
            // The alias for Question, when there is one, replaces both the page title and the
            // select-button label, as "Select " plus the alias. Otherwise the resource defaults
            // are used.
            CATitle = _assessmentService.GetAlias(Core.AliasKey.Question) ?? AppResources.RiskFactorsPageTitle;
            SelectCorrectivesAlias = _assessmentService.GetAlias(Core.AliasKey.Question) != null ? "Select " + _assessmentService.GetAlias(Core.AliasKey.Question) : AppResources.SelectCorrectivesButton;

            Assessment = _assessmentService.GetAssessment(item.ChecklistId);
            // Assessments always allow both text and photos, and ShouldRequireText and
            // ShouldRequireImage stay false.
            AllowCorrectiveText = true;
            AllowCorrectiveImage = true;


            string[] selectedOptions = null;

            if (PreselectOptionsFromLastEntry)
            {
                // isDraftSummary is passed through so the service picks which saved entry counts
                // as the last one.
                ChecklistItemEntry lastEntry = _assessmentService.GetLastSavedAssessmentEntry(item.Id, isDraftSummary);
                if (lastEntry != null)
                {
                    LastEntry = lastEntry;
                    if (CanSelectMultipleOptions)
                    {
                        selectedOptions = lastEntry.CorrectiveActionResponse?.Split(';');
                    }
                    else
                    {
                        selectedOptions = new string[] { lastEntry.SelectedCorrectiveActionExternalId?.ToString() };
                    }

                    // The photo reference from the last entry is copied onto the item, so Save and
                    // SavePhoto start from it.
                    item.AddPhoto = lastEntry?.AddPhoto;

                    //load the Images from local Path
                    var images = _assessmentService.GetCorrectiveImages(item, item.Organization, item.AssessmentStringId);

                    if (images.Any())
                    {
                        foreach (CorrectiveImage caImage in images)
                        {
                            var newSource = await _imageService.BuildImageSource(caImage.LocalImagePath);

                            SliderSource.Add(new SliderImage
                            {
                                ImageUrl = caImage.LocalImagePath,
                                RawImage = newSource,
                                IsUploaded = caImage.IsUploaded,
                                S3Key = caImage.S3Key,
                                IsResponseImage = false
                            });
                        }
                    }

                    // The bound copy is rebuilt once after all images are added, not once per
                    // image.
                    ObservableSliderSource = new ObservableCollection<SliderImage>(SliderSource);

                    // The saved comment fills both CustomText and the text that PromptForTextEntry
                    // restores.
                    _lastEntryText = CustomText = lastEntry.CorrectiveComment;
                    OnLocation = lastEntry.CorrectedOnLocation;
                }
            }

            var corrections = _assessmentService.GetCorrectiveActions(ChecklistItem.DefinitionId);

            foreach (var ca in corrections)
            {
                var option = new SelectableListViewItem<CorrectiveActionOption>
                {
                    Item = new CorrectiveActionOption(ca)
                };

                // Same selection rule as in Init. The null-conditional on Contains avoids a null
                // dereference when the last entry had no response.
                option.IsSelected = CanSelectMultipleOptions && selectedOptions?.Contains(ca.Description) == true ||
                    selectedOptions?[0] == ca.ExternalId.ToString();

                if (option.IsSelected)
                {
                    SelectedOptions.Add(option.Item);
                }

                Options.Add(option);
            }

            Show();
        }

        /// <summary>
        /// Raises a notification for each bound property, including computed ones such as
        /// HasComments, PhotoCount and CorrectivesCount and properties such as CustomText that
        /// never notify themselves. Any change to selections, text or photos needs a later Show
        /// before the view reflects it.
        /// </summary>
        public void Show()
        {
            OnPropertyChanged("IsAssessment");
            OnPropertyChanged("IsTaskGenerator");
            OnPropertyChanged("AllowCorrectiveText");
            OnPropertyChanged("AllowCorrectiveImage");
            OnPropertyChanged("PhotoRequired");
            OnPropertyChanged("TextRequired");
            OnPropertyChanged("HasComments");
            OnPropertyChanged("HasPhotos");
            OnPropertyChanged("HasCorrectivesSelected");
            OnPropertyChanged("PhotoCount");
            OnPropertyChanged("CorrectivesCount");
            OnPropertyChanged("PromptingForTextEntry");
            OnPropertyChanged("PromptingForImageSlider");
            OnPropertyChanged("PromptingForCorrectives");
            OnPropertyChanged("Options");
            OnPropertyChanged("NoOptions");
            OnPropertyChanged("YesOptions");
            OnPropertyChanged("RetryText");
            OnPropertyChanged("CanRetry");
            OnPropertyChanged("ChecklistItemName");
            OnPropertyChanged("IsInSpec");
            OnPropertyChanged("DisplayValue");
            OnPropertyChanged("OnLocation");
            OnPropertyChanged("PhotoPath");
            OnPropertyChanged("HasPhoto");
            OnPropertyChanged("SliderSource");
            OnPropertyChanged("ObservableSliderSource");
            OnPropertyChanged("CustomText");
            OnPropertyChanged("SelectCorrectivesAlias");
        }

        /// <summary>
        /// The only rule checked is that TextOption, when selected, needs non-empty CustomText.
        /// Required text, required images and empty selection are checked in ExecuteSaveClicked.
        /// </summary>
        public override bool IsValid
        {
            get
            {
                if (SelectedOptions.Contains(TextOption) && string.IsNullOrEmpty(CustomText))
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// When AddPhoto has captured a photo, its path is written onto the last saved draft
        /// assessment entry. ChecklistItem.AddPhoto is set in every case, even to null when no new
        /// photo exists.
        /// </summary>
        private async Task SavePhoto()
        {
            if (!String.IsNullOrEmpty(_newPhotoPath))
            {
                var assessmentEntry = _assessmentService.GetLastSavedAssessmentEntry(ChecklistItem.Id, true);

                _assessmentService.UpdatePhotoOnQuestionEntry(assessmentEntry, NewValue, _newPhotoPath);
            }

            ChecklistItem.AddPhoto = _newPhotoPath;
            Show();
        }

        /// <summary>
        /// Works out the skip flag, the text and the corrective action, uploads the photos, then
        /// writes the result through the assessment or checklist service, unless the skip flag
        /// stays set.
        /// </summary>
        private async Task Save()
        {
            bool skip = false;
            string text = "";
            ChecklistItemCorrectiveAction action = null;

            //mixin save
            if (CanSelectMultipleOptions && !IsAssessment && !HasTaskMixins)
            {
                Logger.Info("Saving corrective action option selections...");
                CustomText = CustomText ?? "";

                skip = false;

                text = string.Join(";", SelectedOptions.Select(x => x.Description));
                text += ";" + CustomText;

                action = null;
            }
            else
            {
                Logger.Info("Saving corrective action option selection...");

                // In the single-selection branch, the first selected option decides the skip flag
                // and the action.
                CorrectiveActionOption option = SelectedOptions.FirstOrDefault();

                // Choosing SkipOption only skips the write when neither text nor image is allowed,
                // so any mixin forces a save.
                skip = option == SkipOption;

                if (skip)
                {
                    if (AllowCorrectiveImage || AllowCorrectiveText)
                    {
                        skip = false;
                    }
                }

                // The text starts empty. Selection descriptions come first and the comment is
                // appended after them.
                text = "";

                // Only a real option supplies a CorrectiveAction. TextOption, SkipOption and an
                // empty selection all give null.
                action = option == TextOption || option == SkipOption ? null : option?.CorrectiveAction;

                if (SelectedOptions.Count > 0)
                {
                    text += string.Join(";", SelectedOptions.Select(x => x.Description));
                }

                // For example, Cleaned selected with text "seal ok" and text allowed gives
                // "Cleaned;seal ok", and with nothing selected the text is just "seal ok".
                if (AllowCorrectiveText || ShouldRequireText || option == TextOption)
                {
                    if (string.IsNullOrEmpty(text))
                    {
                        text = CustomText;
                    }
                    else
                    {
                        text += ";" + CustomText;
                    }
                }
            }


            try
            {
                // The photos are uploaded before any entry is written. The organization is passed
                // as a string and the id falls back to -1. ConfigureAwait(false) lets the rest of
                // Save resume off the calling thread. A failure is logged and saving goes on
                // without setting ChecklistItem.Images.
                var images = await _taskService.PushCorrectiveImages(SliderSource, ChecklistItem?.Organization?.ToString(), ChecklistItem?.Id ?? -1, IsAssessment).ConfigureAwait(false);
                ChecklistItem.Images = images;
            }
            catch (Exception e)
            {
                Logger.Error("Image Upload Interrupted: " + e.Message);
            }



            if (!skip)
            {
                // Assessments store the descriptions, the external ids (both joined by ';') and
                // the comment separately, so the text built above is replaced here. A result of 0
                // is logged as a warning and is not reported to the user.
                if (ChecklistItem.IsAssessment)
                {
                    text = string.Join(";", SelectedOptions.Select(x => x.Description));
                    string corrExt = string.Join(";", SelectedOptions.Select(x => x.CorrectiveAction.ExternalId));
                    ChecklistItem.CorrectiveComment = CustomText;
                    if (_assessmentService.SetCorrectiveAction(ChecklistItem, action, corrExt, text, OnLocation) == 0)
                    {
                        Logger.Warn("There was a problem saving the corrective action selections: " + text);
                    }
                }
                else
                {
                    // The measured value is stored first, then the corrective action. Listeners
                    // are then told about the checklist update even when storing the action
                    // returned 0.
                    _checklistService.SetValue(ChecklistItem, NewValue);
                    Logger.Info("Checklist item saved: " + ChecklistItem.Name);

                    if (_checklistService.SetCorrectiveAction(ChecklistItem, action, text) == 0)
                    {
                        Logger.Warn("There was a problem saving the corrective action selections: " + text);
                    }
                    _checklistService.DispatchChecklistUpdated(ChecklistItem.ChecklistId);
                }
            }

        }
        /// <summary>
        /// Removes the image from the bound copy, then rebuilds SliderSource from it so that Save
        /// uploads only what remains. No file is removed from storage here.
        /// </summary>
        public async Task DeleteImage(SliderImage current)
        {
            ObservableSliderSource.Remove(current);
            SliderSource = new List<SliderImage>();
            foreach (SliderImage item in ObservableSliderSource)
            {
                SliderSource.Add(item);
            }
            Show();
        }
        /// <summary>
        /// Closes the slider and option panels. When TextOption is selected and the text panel is
        /// not open yet, the text panel opens instead and the call ends. The next call then closes
        /// it.
        /// </summary>
        public async Task CloseWindow()
        {
            PromptingForImageSlider = false;
            PromptingForCorrectives = false;
            //if SelectedOptions includes text entry then prompt for text entry
            if (SelectedOptions.Contains(TextOption) && !PromptingForTextEntry)
            {
                PromptForTextEntry();
                return;
            }
            PromptingForTextEntry = false;
            Show();
        }

        /// <summary>
        /// Keeps the typed text so that PromptForTextEntry can restore it later. CustomText itself
        /// is left as it is for Save.
        /// </summary>
        private async Task ExecuteSaveTextEntry()
        {
            _lastEntryText = CustomText;

            PromptingForTextEntry = false;
            Show();
        }

        public bool IsCASaving()
        {
            return isSaving;
        }
        /// <summary>
        /// Returns true only when validation passes and this call ran Save. It returns false on
        /// invalid input, after the alert, or when a save is already running. For example,
        /// ShouldRequireImage with an empty SliderSource fails. A missing selection only counts
        /// when there is at least one row to choose from.
        /// </summary>
        public async Task<bool> ExecuteSaveClicked()
        {
            bool invalidText = ShouldRequireText && string.IsNullOrEmpty(CustomText);
            bool invalidImage = ShouldRequireImage && SliderSource.Count < 1;
            bool invalidSelection = Options.Any() && !SelectedOptions.Any();
            if (invalidText || invalidImage || invalidSelection)
            {
                await _dialogService.DisplayAlertAsync(
                    AppResources.CorrectiveAction_InvalidInputMessage,
                    AppResources.CorrectiveAction_InvalidInputTitle,
                    AppResources.OkButtonLabel);
                return false;
            }
            // No await comes between the check and the set, so two calls on the UI thread cannot
            // both start a save.
            if (!isSaving)
            {
                isSaving = true; //nobody else can begin saving
                await Save();
                isSaving = false; // we are done saving
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns false while saving, or after alerting the user when no retries remain. Otherwise
        /// it asks the checklist service to bump the retry count for the item and value and returns
        /// true.
        /// </summary>
        public async Task<bool> ExecuteRetryClicked()
        {
            if (isSaving)
            {
                return false;
            }

            Logger.Info(String.Format("Corrective action retry selected. Retries remaining: {0}", RetriesRemaining));

            if (RetriesRemaining == 0)
            {
                Logger.Info("0 retries remaining; user alerted.");
                await _dialogService.DisplayAlertAsync(
                   AppResources.CorrectiveAction_RetryNotAllowedMessage,
                   AppResources.CorrectiveAction_RetryNotAllowedTitle,
                   AppResources.OkButtonLabel);

                return false;
            }

            _checklistService.BumpRetryCount(ChecklistItem, NewValue);


            return true;
        }

        /// <summary>
        /// Ignored while a save runs. In multi-select or task-generator mode, the tapped row
        /// toggles in and out of SelectedOptions, and turning off TextOption also clears
        /// CustomText. In single mode, every row is cleared and the tapped one becomes the only
        /// selection, so tapping the selected row keeps it selected. Show is not called, so the
        /// counts refresh on the next Show.
        /// </summary>
        private async Task ExecuteSelectOptionCommand(SelectableListViewItem<CorrectiveActionOption> selection)
        {
            if (isSaving)
            {
                return;
            }

            var option = selection.Item;
            if (CanSelectMultipleOptions || IsTaskGenerator)
            {
                selection.IsSelected = !selection.IsSelected;
                if (selection.IsSelected)
                {

                    SelectedOptions.Add(option);
                    Logger.Info("Corrective action option selected: " + option.Description);
                }
                else
                {
                    SelectedOptions.Remove(option);
                    if (option == TextOption)
                    {
                        CustomText = null;
                    }
                    Logger.Info("Corrective action option deselected: " + option.Description);
                }
            }
            else
            {
                SelectedOptions.Clear();
                foreach (var o in Options)
                {
                    o.IsSelected = false;
                }
                OnPropertyChanged("SelectedOptions");
                SelectedOptions.Add(option);
                selection.IsSelected = true;
                Logger.Info("Corrective action option selected: " + option.Description);
                OnPropertyChanged("Options");
            }


        }
    }
}
