using System.Threading.Tasks;
using AlnoVio.Core.Services;
using AlnoVio.Cross.Droid.Helpers;
using AlnoVio.Cross.ViewModels;
using AlnoVio.Logging;
using Plugin.CurrentActivity;

namespace AlnoVio.Cross.Droid.Services
{
    /// <summary>
    /// Legacy data is the database an older install left on the device ("chempit", opened through
    /// LegacyDataHelper). No file of this app records that database's tables, so no credentials or
    /// probes can be read from it: none are offered, Migrate reports failure and migrates no probes.
    /// </summary>
    public class LegacyDataService : ILegacyDataService
    {
        private static readonly string[] MigrationPermissions =
        {
            Android.Manifest.Permission.ReadExternalStorage,
            Android.Manifest.Permission.WriteExternalStorage
        };

        private readonly LegacyDataHelper _helper = new LegacyDataHelper(Android.App.Application.Context);

        /// <summary>
        /// Credentials are only taken over by Migrate, which can read none.
        /// </summary>
        public bool HasLegacyCredentials => false;

        /// <summary>
        /// Probes are only migrated by Migrate, which migrates none.
        /// </summary>
        public bool HasMigratedUnaddressedActiveProbes => false;

        /// <summary>
        /// Asks for storage access on the current activity, with the request code the legacy
        /// view models share.
        /// </summary>
        public void RequestMigrationPermissions()
        {
            CrossCurrentActivity.Current.Activity?.RequestPermissions(MigrationPermissions, LegacyPermissionsViewModel.PermissionsRequestCode);
        }

        public Task<bool> Migrate()
        {
            Logger.Warn(LegacyDatabaseMigrationViewModel.LegacyLookupWarning + $"the layout of the {_helper.DatabaseName} database is not known to this app.");
            return Task.FromResult(false);
        }
    }
}
