/*
 * Backs a settings screen. The constructor loads stored boolean preferences into backing fields
 * and shows app version, device id and locale details. Bindable setters write changes back through
 * the settings service and log them, and the two alarm-sound flags are kept mutually exclusive by
 * ToggleSoundSettings, which both of their setters call. Refresh loads the probe-colour permission
 * and choice, which the constructor leaves at false. NetworkCommand runs NetworkScan, which checks
 * API reachability, probes preset TCP or UDP ports plus an optional user-entered host and port,
 * and collects PortStatus rows while ToggleScan flips the CanToggle and IsScanning pair on entry
 * and in finally.
 */
namespace AlnoVio.Cross.ViewModels
{
    using AlnoVio.Cross.Services;
    using AlnoVio.Core;
    using AlnoVio.Core.Resources;
    using AlnoVio.Core.Services;
    using AlnoVio.Logging;
    using LabelHtml.Forms.Plugin.Abstractions;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Threading.Tasks;
    using Xamarin.Essentials;
    using Xamarin.Forms;

    /// <summary>
    /// The View Model for Setting.
    /// </summary>
    public class SettingsViewModel : BaseViewModel
    {
        #region Private Variables
        /// <summary>
        /// The device information.
        /// </summary>
        private readonly IDeviceInfoService _deviceInfoService;

        /// <summary>
        /// Source of the data locale and system locale strings; when null, both language properties
        /// show N/A.
        /// </summary>
        private readonly ILocalizationService _localizationService;

        /// <summary>
        /// The notification channel service
        /// </summary>
        private readonly INotificationService _notificationService;

        /// <summary>
        /// The list of known URLs.
        /// </summary>
        private List<string> ConnectionTcpUrls;

        /// <summary>
        /// The list of known URLs.
        /// </summary>
        private List<string> ConnectionUdpUrls;

        /// <summary>
        /// The last port scan results.
        /// </summary>
        private ObservableCollection<PortStatus> _lastKnownUrlStatus;

        /// <summary>
        /// Written directly by the constructor and by ToggleSoundSettings, so the exclusion reset
        /// does not re-enter the property setter.
        /// </summary>
        private bool _useDefaultAlarms;

        /// <summary>
        /// Starts true and is inverted together with _isScanning at the start and end of each scan.
        /// </summary>
        private bool _canToggle;

        private bool _isScanning;

        private string _url;

        private int _port;

        private bool _isUdp;

        private bool _useLoudAlarms;

        private bool _useProbeColors;

        private bool _isProbeColorsAllowed;

        private bool _savePhotos;

        private bool _disableAutoSync;

        private bool _categoriesAsDefault;

        private string _apiVersion;

        private string _translationLanguage;

        private string _tabletLanguage;

        private HtmlLabel _htmlString;

        private AsyncCommand _networkCommand;

        private AsyncCommand _refreshAlarmsCommand;
        #endregion

        #region Public Properties
        /// <summary>
        /// Replaced with a new collection at the start of each scan, so the view is notified of the
        /// swap before rows are added one by one.
        /// </summary>
        public ObservableCollection<PortStatus> LastKnownUrlStatus
        {
            get => _lastKnownUrlStatus;
            set => SetProperty(ref _lastKnownUrlStatus, value);
        }

        /// <summary>
        /// Bypasses SetProperty; ToggleSoundSettings raises the notifications and stores both flags
        /// on every set, even when the value is unchanged.
        /// </summary>
        public bool UseDefaultAlarms
        {
            get => _useDefaultAlarms;
            set
            {
                _useDefaultAlarms = value;
                ToggleSoundSettings(false, value);
            }
        }

        public bool CanToggle
        {
            get => _canToggle;
            set
            {
                _canToggle = value;
                OnPropertyChanged("CanToggle");
            }
        }

        public bool IsScanning
        {
            get => _isScanning;
            set
            {
                _isScanning = value;
                OnPropertyChanged("IsScanning");
            }
        }

        public string Url
        {
            get => _url;
            set => SetProperty(ref _url, value);
        }

        public int Port
        {
            get => _port;
            set => SetProperty(ref _port, value);
        }

        public bool IsUdp
        {
            get => _isUdp;
            set => SetProperty(ref _isUdp, value);
        }

        /// <summary>
        /// Turning this on clears UseDefaultAlarms, while turning it off leaves the other flag
        /// alone. Example: with default on, setting loud to true ends with loud true and default
        /// false, and both are stored.
        /// </summary>
        public bool UseLoudAlarms
        {
            get => _useLoudAlarms;
            set
            {
                _useLoudAlarms = value;
                ToggleSoundSettings(value, false);
            }
        }

        /// <summary>
        /// Only Refresh loads the stored value, and it writes the field directly, so the load does
        /// not run UpdateProbeColorsSetting.
        /// </summary>
        public bool UseProbeColors
        {
            get => _useProbeColors;
            set => SetProperty(ref _useProbeColors, value, onChanged: UpdateProbeColorsSetting);
        }

        public bool IsProbeColorsAllowed
        {
            get => _isProbeColorsAllowed;
            set => SetProperty(ref _isProbeColorsAllowed, value);
        }

        public bool SavePhotos
        {
            get => _savePhotos;
            // The constructor sets the backing field, so loading the stored value does not call
            // UpdateSavePhotosSetting or write it back.
            set => SetProperty(ref _savePhotos, value, onChanged: UpdateSavePhotosSetting);
        }

        public bool DisableAutoSync
        {
            get => _disableAutoSync;
            set => SetProperty(ref _disableAutoSync, value, onChanged: UpdateDisableAutoSyncSetting);
        }

        public bool CategoriesAsDefault
        {
            get => _categoriesAsDefault;
            set => SetProperty(ref _categoriesAsDefault, value, onChanged: UpdateChecklistSetting);
        }

        public string ApiVersion
        {
            get => _apiVersion;
            set => SetProperty(ref _apiVersion, value);
        }

        public string AppVersionAndBuild { get; set; }

        public string DeviceId { get; set; }

        public string TranslationLanguage
        {
            get => _translationLanguage;
            set => SetProperty(ref _translationLanguage, value);
        }

        public string TabletLanguage
        {
            get => _tabletLanguage;
            set => SetProperty(ref _tabletLanguage, value);
        }

        public HtmlLabel HtmlString
        {
            get => _htmlString;
            set
            {
                _htmlString = value;
            }
        }

        /// <summary>
        /// The initial true is overwritten in the constructor and ends false when the notification
        /// service is null.
        /// </summary>
        public bool ShowResetChannels { get; set; } = true;

        /// <summary>
        /// Created on first read and reused afterwards; the view model itself is passed to
        /// AsyncCommand alongside the handler.
        /// </summary>
        public AsyncCommand NetworkCommand => _networkCommand ?? (_networkCommand = new AsyncCommand(NetworkScan, this));

        public AsyncCommand RefreshAlarmsCommand => _refreshAlarmsCommand ?? (_refreshAlarmsCommand = new AsyncCommand(RefreshAlarms, this));
        #endregion

        #region ViewModel Constructor

        /// <summary>
        /// Initializes the <see cref="SettingsViewModel"/> class.
        /// </summary>
        /// <param name="settings">Settings service.</param>
        /// <param name="deviceInfoService">DeviceInfo Service</param>
        public SettingsViewModel(
            ISettingsService settings,
            IDeviceInfoService deviceInfoService,
            ILocalizationService localizationService,
            INotificationService notificationService) : base(settings)
        {
            _deviceInfoService = deviceInfoService;
            _localizationService = localizationService;
            _notificationService = notificationService;

            // Joins version and build. For example, 1.2.0 and 45 give "1.2.0 (45)".
            AppVersionAndBuild = $"{AppInfo.VersionString} ({AppInfo.BuildString})";
            // Each null-conditional lets the view model be built without that service, showing N/A
            // or false instead.
            DeviceId = _deviceInfoService?.UniqueDeviceId ?? "N/A";

            TranslationLanguage = _localizationService?.DataLocale ?? "N/A";
            TabletLanguage = _localizationService?.FullSystemLocale ?? "N/A";

            // Stored values go into backing fields rather than properties so that no setter fires
            // and nothing is written back during load. A null Settings gives false for each flag.
            _useLoudAlarms = Settings?.GetBool("UseLoudAlarms", false) ?? false;
            _savePhotos = Settings?.GetBool("SavePhotosToDevice", false) ?? false;
            _disableAutoSync = Settings?.GetBool("DisableAutoSync", false) ?? false;
            _useDefaultAlarms = Settings?.GetBool("UseDefaultAlarms", false) ?? false;
            _categoriesAsDefault = Settings?.GetBool("AllChecklistsDisplayed", false) ?? false;

            ConnectionTcpUrls = new List<string>();
            ConnectionUdpUrls = new List<string>();
            LastKnownUrlStatus = new ObservableCollection<PortStatus>();
            CanToggle = true;
            IsScanning = false;
            ShowResetChannels = notificationService?.IsUsingNotificationChannels() ?? false;
        }
        #endregion

        /// <summary>
        /// Reads the permission first because it serves as the default for UseProbeColors when
        /// nothing is stored. For example, allowed true with no stored choice gives true. Unlike
        /// the constructor, this requires Settings to be non-null.
        /// </summary>
        public void Refresh()
        {
            IsProbeColorsAllowed = Settings.GetBool("ProbeColorsAllowed", false);
            _useProbeColors = Settings.GetBool("UseProbeColors", IsProbeColorsAllowed);

            // Raised by hand because the backing field was written directly.
            OnPropertyChanged(nameof(UseProbeColors));

            ApiVersion = "v3";
            // Locales are read again so that a language change made after construction is shown.
            TranslationLanguage = _localizationService?.DataLocale ?? "N/A";
            TabletLanguage = _localizationService?.FullSystemLocale ?? "N/A";
        }

        #region Private Methods
        /// <summary>
        /// Each alarm setter passes its new value in its own argument and false in the other, so
        /// only switching one flag on clears the other. Both flags are then notified and stored
        /// regardless of what changed.
        /// </summary>
        private void ToggleSoundSettings(bool isLoudAlarms, bool isDefaultAlarms)
        {
            Logger.Info($"ToggleSoundSetings(isLoudAlarms={isLoudAlarms}, isDefaultAlarms={isDefaultAlarms})");

            if (isLoudAlarms)
            {
                _useDefaultAlarms = false;
            }

            if (isDefaultAlarms)
            {
                _useLoudAlarms = false;
            }

            OnPropertyChanged(nameof(UseLoudAlarms));
            OnPropertyChanged(nameof(UseDefaultAlarms));

            Settings.AddOrUpdate("UseDefaultAlarms", _useDefaultAlarms);
            Logger.Info($"Use LOUD alarms setting changed by user to {UseLoudAlarms}");

            Settings.AddOrUpdate("UseLoudAlarms", _useLoudAlarms);
            Logger.Info($"Use default alarms setting changed by user to {UseDefaultAlarms}");
        }

        private void UpdateProbeColorsSetting()
        {
            // Cover settings which are not available
            if (Settings != null)
            {
                // Stores false whenever probe colours are not allowed, even if the property is
                // true, so this write stores true only with permission.
                Settings.AddOrUpdate("UseProbeColors", IsProbeColorsAllowed ? UseProbeColors : false);
                Logger.Info($"Use probe colors setting changed by user to {UseProbeColors}");
            }
        }

        private void UpdateSavePhotosSetting()
        {
            // Unlike UpdateProbeColorsSetting, this has no null check and requires Settings to be
            // set.
            Settings.AddOrUpdate("SavePhotosToDevice", SavePhotos);
            Logger.Info($"Save photos to device setting changed by user to {SavePhotos}");
        }

        private void UpdateDisableAutoSyncSetting()
        {
            Settings.AddOrUpdate("DisableAutoSync", DisableAutoSync);
            Logger.Info($"Disable auto sync setting changed by user to {DisableAutoSync}");
        }

        private void UpdateChecklistSetting()
        {
            Settings.AddOrUpdate("AllChecklistsDisplayed", CategoriesAsDefault);
            Logger.Info($"Display All Checklists setting changed by user to {CategoriesAsDefault}");
        }
        #endregion

        #region Command Handlers
        /// <summary>
        /// Passes true to CreateNotificationChannels and requires a non-null notification service,
        /// which the constructor does not require.
        /// </summary>
        private async Task RefreshAlarms()
        {
            Logger.Info("Refresh all Channels");
            _notificationService.CreateNotificationChannels(true);
        }

        /// <summary>
        /// Replaces the host lists and the result collection on every run, so results do not
        /// accumulate across scans. An unreachable API shows an alert and returns inside the try,
        /// so finally still restores the scanning flags.
        /// </summary>
        private async Task NetworkScan()
        {
            Logger.Info("Begin Network Scan");

            ToggleScan();

            ConnectionTcpUrls = new List<string>()
            {
                "https://www.vendor.example/"
            };

            ConnectionUdpUrls = new List<string>()
            {
                "ntp.pool.org"
            };

            LastKnownUrlStatus = new ObservableCollection<PortStatus>();

            // The dialog service is looked up at run time through the service locator rather than
            // taken from the constructor.
            var dialogService = ServiceLocator.Current.Resolve<IDialogService>();
            try
            {
                // Gates the whole scan, so no port is probed unless this returns true. The same
                // value appears in each per-host log line.
                var status = await _deviceInfoService.IsApiReachable(null).ConfigureAwait(true);
                if (!status)
                {
                    await dialogService.DisplayAlertAsync(AppResources.NoConnectivityAlert, AppResources.LoginFailed, AppResources.OkButtonLabel);
                    return;
                }

                // Computed once and stamped on every row, including the custom probe's.
                var connectionType = IsUdp ? "UDP" : "TCP";

                if (!IsUdp)
                {
                    foreach (var url in ConnectionTcpUrls)
                    {
                        Logger.Info($"[{connectionType}] Connection Verified? {url} -> {status}");

                        // Each TCP host gets two rows, for ports 80 and 443 (HTTP and HTTPS),
                        // probed one after the other.
                        var port = 80;
                        var openHttp80 = await _deviceInfoService.IsPortOpen(url, port, IsUdp).ConfigureAwait(true);
                        LastKnownUrlStatus.Add(new PortStatus(url, port, openHttp80, connectionType));

                        port = 443;
                        var openHttp443 = await _deviceInfoService.IsPortOpen(url, port, IsUdp).ConfigureAwait(true);
                        LastKnownUrlStatus.Add(new PortStatus(url, port, openHttp443, connectionType));
                    }
                }
                else
                {
                    foreach (var url in ConnectionUdpUrls)
                    {
                        Logger.Info($"[{connectionType}] Connection Verified? {url} -> {status}");

                        // Port 123 is the standard NTP port, and each UDP host gets one row.
                        var port = 123;
                        bool openUdp123 = await _deviceInfoService.IsPortOpen(url, port, IsUdp).ConfigureAwait(true);
                        LastKnownUrlStatus.Add(new PortStatus(url, port, openUdp123, connectionType));
                    }
                }

                // Custom port/url scan
                if (!string.IsNullOrEmpty(Url))
                {
                    // Uses the same protocol as the preset scan, and Port is taken as entered. For
                    // example, with Url set, Port 8080 and IsUdp false, a TCP row for 8080 follows
                    // the two preset rows.
                    var open = await _deviceInfoService.IsPortOpen(Url, Port, IsUdp).ConfigureAwait(true);
                    var portStatus = new PortStatus(Url, Port, open, connectionType);

                    LastKnownUrlStatus.Add(portStatus);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, and any rows added before it stay in
                // LastKnownUrlStatus.
                Logger.Info("Error on Network Scan: " + ex.ToString());
            }
            finally
            {
                // This second toggle restores both flags to their pre-scan values after success,
                // early return or failure.
                ToggleScan();
            }
        }
        #endregion

        /// <summary>
        /// Flips rather than sets, so calls must come in pairs. Starting from CanToggle true and
        /// IsScanning false, one call disables toggling and shows scanning, and the next undoes it.
        /// </summary>
        private void ToggleScan()
        {
            CanToggle = !CanToggle;
            IsScanning = !IsScanning;
        }
    }

    /// <summary>
    /// Mutable record of one probe result: the host, the port, whether it was found open, and the
    /// protocol label.
    /// </summary>
    public class PortStatus
    {
        private string _address;

        private int _port;

        private bool _isOpen;

        private string _connectionType;
        public string Address { get => _address; set => _address = value; }
        public int Port { get => _port; set => _port = value; }
        public bool IsOpen { get => _isOpen; set => _isOpen = value; }
        public string ConnectionType { get => _connectionType; set => _connectionType = value; }

        public PortStatus(string address, int port, bool isOpen, string connectionType)
        {
            Address = address;
            Port = port;
            IsOpen = isOpen;
            ConnectionType = connectionType;
        }
    }
}
