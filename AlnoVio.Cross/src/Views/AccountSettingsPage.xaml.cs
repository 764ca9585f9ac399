/*
 * Code-behind for an account settings page that runs an embedded QR scanner, asks for camera
 * permission, requests a one-time code and shows a pin modal, and toggles password masking.
 * LoadCameraScanner always unloads the previous scanner before building a new one, so _scanView
 * refers to at most one scanner attached to _scanGrid. The toggle paths set the view model's
 * QR_Available and NotScanning flags as opposites. A scan result stops scanning and passes the
 * result to the view model on the main thread. Leaving the page stops the scanner and removes it
 * from the grid.
 */
using System;
using AlnoVio.Cross.ViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using AlnoVio.Core.Services;
using ZXing.Net.Mobile.Forms;
using ZXing.Mobile;
using AlnoVio.Cross.Extensions;
using AlnoVio.Cross.Services;
using AlnoVio.Core.Resources;
using AlnoVio.Logging;
using NativeMedia;
using Acr.UserDialogs;

namespace AlnoVio.Cross.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class AccountSettingsPage : BasePage<AccountSettingsViewModel>
	{
        /// <summary>
        /// Current scanner view, or null when none is loaded; only LoadCameraScanner and
        /// UnloadCameraScanner assign it.
        /// </summary>
        private ZXingScannerView _scanView;
        private double _fontSize;

        // Public-Side methods.
        public async void GenerateOneTimeCode(object sender, EventArgs e)
        {
            Logger.Info("Generating One-Time code for Tablet Registration...");

            var dialogService = ServiceLocator.Current.Resolve<IDialogService>();

            // The null-coalescing false treats a missing view model as not scanning.
            if (ViewModel?.QR_Available ?? false)
            {
                Logger.Info("Shutting down QR scan...");
                this.ToggleQR(false);
            }

            var success = await ViewModel?.GenerateOneTimeCode();
            if (success)
            {
                Logger.Info("Displaying Pin Modal to User...");
                ViewModel?.ShowPinModal(true);
            }
            else
            {
                Logger.Warn("Displaying Failure modal to user...");
                ViewModel?.ShowPinModal(false);
            }
        }



        public void HidePinModal(object sender, EventArgs e)
        {
            ViewModel?.HideModal();
        }



        /// <summary>
        /// The scanner is toggled only when camera permission is already granted. Otherwise the
        /// user is prompted to open settings and the method returns without scanning, so they must
        /// tap again after granting. Any exception is logged and swallowed.
        /// </summary>
        public async void ToggleQR(object sender, EventArgs e)
        {
            try
            {
                bool isSupported = MediaGallery.CheckCapturePhotoSupport();
                if (!isSupported)
                {
                    Logger.Warn("Photo Capture not possible on this device, something is wrong with the camera or firmware...");
                    return;
                }

                var cameraStatus = await Permissions.CheckStatusAsync<Permissions.Camera>();

                if (cameraStatus != PermissionStatus.Granted)
                {
                    Logger.Warn("Camera Permission not granted...");

                    // On iOS the status is read again after the dialog, but it is only logged, and
                    // the scanner is not started on this tap.
                    if (Device.RuntimePlatform == Device.iOS)
                    {
                        Logger.Error("Error getting permissions to use camera. Alerting user to fix in settings...");
                        var gotoSettings = await UserDialogs.Instance.ConfirmAsync(
                            "RensaZa requires permission to use the camera. " +
                            "Please go to Tablet Settings -> RensaZa to grant permission.", 
                            null, AppResources.OkButtonLabel, AppResources.CancelButton);
                        if (gotoSettings)
                            Plugin.Permissions.CrossPermissions.Current.OpenAppSettings();

                        cameraStatus = await Permissions.CheckStatusAsync<Permissions.Camera>();
                        Logger.Info($"Android Camera Permission Granted: {cameraStatus == PermissionStatus.Granted}");
                        
                    }
                    else
                    {
                        // The dialog is posted to the main thread and not awaited, so the log line
                        // below runs before the user answers and reports the status read earlier.
                        Xamarin.Essentials.MainThread.BeginInvokeOnMainThread(async () =>
                        {
                            var response = false;
                            var dialogService = ServiceLocator.Current.Resolve<IDialogService>();
                            var notificationService = ServiceLocator.Current.Resolve<INotificationService>();
                            if (dialogService != null)
                            {
                                response = await dialogService.DisplayConfirmAsync(
                                    "RensaZa requires permission to use the camera. " +
                                    "Please go to Tablet Settings -> Apps -> RensaZa to grant permission.",
                                    "Camera Access!", AppResources.OkButtonLabel, AppResources.CancelButton);
                            }
                            if (response)
                            {
                                notificationService?.OpenAppSettingsCamera();
                            }
                            return;
                        });
                        Logger.Info($"Android Camera Permission Granted?: {cameraStatus == PermissionStatus.Granted}");
                    }

                }
                else
                {
                    // Both flags flip together so NotScanning stays the inverse of QR_Available.
                    // For example, false/true becomes true/false, and the reloaded scanner is then
                    // visible and scanning, with the button showing StopScanQR.
                    ViewModel.QR_Available = !ViewModel.QR_Available;
                    ViewModel.NotScanning = !ViewModel.NotScanning;
                    LoadCameraScanner(ViewModel.QR_Available);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Could not access camera: {ex}");
            }
        }



        /// <summary>
        /// Sets the state directly instead of flipping it and skips the permission check. With
        /// false, the rebuilt scanner is hidden and idle.
        /// </summary>
        public void ToggleQR(bool toggle)
        {
            ViewModel.QR_Available = toggle;
            ViewModel.NotScanning = !toggle;
            LoadCameraScanner(toggle);
        }



        // Interior support methods.
        void UnloadCameraScanner()
        {
            // Stops the scanner, detaches it from the grid and drops the reference. When nothing
            // is loaded this does nothing, so repeated calls have no further effect.
            if (_scanView != null)
            {
                _scanView.IsVisible = false;
                _scanView.IsScanning = false;
                _scanGrid.Children.Remove(_scanView);
                _scanView = null;
            }
        }



        /// <summary>
        /// A new scanner is built on every call, and one is added to the grid even when
        /// qr_available is false; it stays hidden and idle in that case.
        /// </summary>
        void LoadCameraScanner(bool qr_available)
        {
            UnloadCameraScanner();

            MobileBarcodeScanningOptions options = new MobileBarcodeScanningOptions();

            _scanView = new ZXingScannerView();
            _scanView.OnScanResult += (result) =>
            {
                Handle_OnScanResult(result);
            };

            _scanGrid.Children.Add(_scanView);

            _scanView.HeightRequest = 400;
            // Short pauses between analysed frames and between successive results.
            _scanView.Options.DelayBetweenAnalyzingFrames = 5;
            _scanView.Options.DelayBetweenContinuousScans = 5;
            _scanView.IsVisible = qr_available;
            _scanView.IsScanning = qr_available;

            // The button label names the action the next tap performs.
            QRScan.Text = (qr_available) ? AppResources.StopScanQR : AppResources.ScanQR;
            QRScan.IsEnabled = true;

        } // End LoadCameraScanner.



        // CTOR.
        public AccountSettingsPage()
        {
            // Must run before any named element (_scanGrid, QRScan, username, password,
            // OneTimeButton) is used. The ToggleQR(false) call that follows leaves a hidden
            // scanner in place and sets the label to ScanQR.
            InitializeComponent();
            this.ClearBackButton();
            this.ToggleQR(false);

            ViewModel?.HideModal();

            // KeyboardFlags.None turns off capitalization, spellcheck and suggestions for the
            // username entry.
            username.Keyboard = Keyboard.Create(KeyboardFlags.None);

            ViewModel.PropertyChanged += ViewModel_PropertyChanged;

            SetFontSize();
            
            OnPropertyChanged("FontSize");
        }

        private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Reacts only when DisableShowPassword becomes true, forcing the field back to masked;
            // a change to false leaves it as it is.
            if (e.PropertyName == "DisableShowPassword")
            {
                if (ViewModel.DisableShowPassword)
                {
                    password.IsPassword = true;
                }
            }
        }

        public void Handle_OnScanResult(ZXing.Result result)
        {
            // Scanning stops at once so no further results arrive while parsing. It stays stopped
            // until the scanner is toggled again.
            _scanView.IsScanning = false;

            Device.BeginInvokeOnMainThread(async () =>
            {
                await ViewModel.ParseScanResult(result);
            });
        }

        protected override void OnAppearing()
        {
            // Runs on every appearance, so any open modal is closed and the view model data is
            // refreshed.
            base.OnAppearing();
            ViewModel?.HideModal();
            ViewModel.Refresh();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // ToggleQR(false) rebuilds a hidden scanner, and the unload that follows removes it,
            // so the page leaves with no scanner in the grid and _scanView null.
            this.ToggleQR(false);
            this.UnloadCameraScanner();
        }
        
        /// <summary>
        /// Submitting the entry saves only when SaveCommand allows execution.
        /// </summary>
        async void Handle_Completed(object sender, System.EventArgs e)
        {
            if (ViewModel.SaveCommand.CanExecute(null))
            {
                await ViewModel.SaveCommand.ExecuteAsync(null);
            }
        }

        private void ShowPassword_Clicked(object sender, EventArgs e)
        {
            // The label shows Show while the text is masked and Hide while it is visible.
            password.IsPassword = !password.IsPassword;
            showPassword.Text = password.IsPassword ? AppResources.Show : AppResources.Hide;
            password.Focus();
            // Focus returns to the field with the cursor at the end: "abc" gives 3, and empty or
            // whitespace-only text gives 0.
            password.CursorPosition = string.IsNullOrWhiteSpace(password.Text) ? 0 : password.Text.Length;

        }

        public void SetFontSize()
        {
            // The one-time button uses font size 8 on small displays and 26 otherwise.
            if (IsASmallDevice())
            {
                OneTimeButton.FontSize = 8;
            }
            else
            {
                OneTimeButton.FontSize = 26;
            }
            OnPropertyChanged("FontSize");
            OnPropertyChanged("FontScale");
        }

        public double FontSize
        {
            get => _fontSize;
            set => _fontSize = value;
        }

        public static bool IsASmallDevice()
        {
            // Width and height are pixel values for the current orientation. A portrait 720x1280
            // counts as small, while 800x1280, or the same screen in landscape at 1280x720, does
            // not.
            var displayInfo = DeviceDisplay.MainDisplayInfo;
            var width = displayInfo.Width;
            var height = displayInfo.Height;
            if (width <= 768 && height <= 1280)
            {
                return true;
            }
            return false;
        }
    }

}
