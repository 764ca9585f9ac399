/*
 * View model for the legacy permissions step. The constructor stores the legacy data service and
 * passes the settings to the base, and Init later asks that service for the migration permissions.
 */
using AlnoVio.Core;
using Xamarin.Forms;
using AlnoVio.Core.Services;

namespace AlnoVio.Cross.ViewModels
{
    public class LegacyPermissionsViewModel : BaseViewModel
    {
        public const int PermissionsRequestCode = 16309;

        private readonly ILegacyDataService _legacyDataService;

        public LegacyPermissionsViewModel(ILegacyDataService legacyDataService, ISettingsService settings) : base(settings)
        {
            _legacyDataService = legacyDataService;
        }

        /// <summary>
        /// Only hands the permission request to the legacy data service.
        /// </summary>
        public void Init()
        {
            _legacyDataService.RequestMigrationPermissions();
        }
    }
}
