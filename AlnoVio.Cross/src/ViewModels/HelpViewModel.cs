/*
 * Gives the help screen the local path of a bundled HTML help page plus the app version, build and
 * device id. The path is rebuilt from the file system service's resource root on every read, as
 * root/help/help.html. Version, build and device id are captured once in the constructor and never
 * notify.
 */
using AlnoVio.Cross.Services;
using AlnoVio.Core.Services;
using AlnoVio.Logging;
using PCLStorage;
using Xamarin.Essentials;

namespace AlnoVio.Cross.ViewModels
{
    public class HelpViewModel : BaseViewModel
    {
        #region Instance Members
        private readonly IFileSystemService _fileSystemService;
        private readonly IDeviceInfoService _deviceInfoService;

        private const string HelpRoot = "help";
        private const string HtmlFilename = "help.html";
        private string _apiVersion;
        #endregion

        #region Public Members

        public string RootDirectory => _fileSystemService.GetResourceRoot();

        public string HelpFilePath
        {
            get => PortablePath.Combine(RootDirectory, HelpRoot, HtmlFilename);
        }

        public string ApiVersion
        {
            get => this._apiVersion;
            // Set through the base class's SetProperty, unlike the two auto-properties below.
            set => SetProperty(ref _apiVersion, value);
        }

        public string AppVersionAndBuild { get; set; }

        public string DeviceId { get; set; }
        #endregion

        public HelpViewModel(ISettingsService settingsService, IDeviceInfoService deviceInfoService, IFileSystemService fileSystemService) : base(settingsService)
        {
            this._fileSystemService = fileSystemService;
            this._deviceInfoService = deviceInfoService;
            // Formatted as "version (build)" from Xamarin.Essentials AppInfo.
            AppVersionAndBuild = AppInfo.VersionString + " (" + AppInfo.BuildString + ")";
            DeviceId = _deviceInfoService.UniqueDeviceId;
        }
    }
}
