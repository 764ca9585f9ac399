// Stand-in for the Plugin.Permissions package: OpenAppSettings sends the person to the app's settings screen,
// which on this machine is the device program (it listens to AppSettingsOpened).
using System;
using Plugin.Permissions.Abstractions;

namespace Plugin.Permissions.Abstractions
{
    public interface IPermissions
    {
        bool OpenAppSettings();
    }
}

namespace Plugin.Permissions
{
    public static class CrossPermissions
    {
        public static IPermissions Current { get; } = new DevicePermissions();

        /// <summary>Raised when the app asks to show its settings screen.</summary>
        public static event Action AppSettingsOpened;

        private sealed class DevicePermissions : IPermissions
        {
            public bool OpenAppSettings()
            {
                var handler = AppSettingsOpened;
                handler?.Invoke();
                return handler != null;
            }
        }
    }
}
