/*
 * Migrates legacy data once, and if that succeeds, brings the app up to date. On success it pulls
 * data and schedules notifications only when the API is reachable, wrapping that work in
 * synchronization started and completed events. It starts the Bluetooth service whether or not the
 * API was reachable. The result of Migrate is returned unchanged, so a false result means nothing
 * after the migration ran.
 */
using System;
using System.Threading.Tasks;
using AlnoVio.Core.Services;
using Xamarin.Forms;
using AlnoVio.Logging;

namespace AlnoVio.Cross.ViewModels
{
    public class LegacyDatabaseMigrationViewModel : BaseViewModel
    {
        public const string LegacyLookupWarning = "Unable to retrieve legacy data: ";
        public const int PermissionsRequestCode = 16309;

        private readonly ILegacyDataService _legacyDataService;
        private readonly IMaintenanceService _maintenanceService;
        private readonly IBluetoothService _bluetoothService;
        private readonly IDeviceInfoService _deviceInfoService;
        private readonly IApp _app;

        public LegacyDatabaseMigrationViewModel(ILegacyDataService legacyDataService, IMaintenanceService maintenanceService, IApp app, IBluetoothService bluetoothService, IDeviceInfoService deviceInfoService, ISettingsService settings) : base(settings)
        {
            _legacyDataService = legacyDataService;
            _maintenanceService = maintenanceService;
            _bluetoothService = bluetoothService;
            _deviceInfoService = deviceInfoService;
            _app = app;
        }

        public async Task<bool> ExecuteMigration()
        {
            var migrated = await _legacyDataService.Migrate();

            if (migrated)
            {
                Logger.Info("Legacy data migration succeeded. Pulling data and scheduling notifications...");

                // When the API is offline, the migration still counts as successful, and the data
                // is not pulled until a later manual sync.
                if (await _deviceInfoService.IsApiReachable())
                {
                    _app.DispatchSynchronizationStarted();

                    // If PullData throws, the exception leaves this method before
                    // DispatchSynchronizationCompleted runs and before Bluetooth is started.
                    await _maintenanceService.PullData();

                    _maintenanceService.ScheduleNotifications();

                    _app.DispatchSynchronizationCompleted();
                }
                else
                {
                    Logger.Warn("API is not reachable - unable to pull data and schedule notifications. User must manually sync.");
                }

                _bluetoothService.Start();
            }

            return migrated;
        }

    }
}
