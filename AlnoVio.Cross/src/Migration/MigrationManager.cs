using System;
using System.Linq;
using System.Threading.Tasks;
using AlnoVio.Core;
using AlnoVio.Core.Data;
using AlnoVio.Core.Helpers;
using AlnoVio.Core.Models;
using AlnoVio.Logging;

namespace AlnoVio.Cross.Migration
{
    /// <summary>
    /// Brings the local database up to the newest version: each migration newer than the version
    /// stored in DatabaseVersionInfo runs once, in version order, and its version is stored when
    /// it succeeds.
    /// </summary>
    public class MigrationManager : IMigrationManager
    {
        private readonly IRensaZaDatabase _db;
        private readonly IMigrations _migrations;

        public MigrationManager(IRensaZaDatabase db, IMigrations migrations)
        {
            _db = db;
            _migrations = migrations;
        }

        /// <summary>
        /// Runs the pending migrations; the first failing one stops the run, is not recorded and
        /// runs again next time.
        /// </summary>
        public async Task<MigrationResults> RunMigrations()
        {
            var versions = _db.DatabaseVersionInfo.GetAll().ToList();
            var results = new MigrationResults
            {
                InitialVersion = versions.Count > 0 ? versions.Max(v => v.Version) : (int?)null
            };
            var current = results.InitialVersion ?? 1;

            foreach (var migration in _migrations.MigrationActions.Where(m => m.Version > current).OrderBy(m => m.Version))
            {
                Logger.Info($"Running database migration {migration.Version}: {migration.Description}");
                try
                {
                    await migration.RunMigration();
                }
                catch (Exception ex)
                {
                    Logger.Error($"Database migration {migration.Version} failed: {ex.Message}");
                    results.HasErrors = true;
                    break;
                }

                _db.DatabaseVersionInfo.Upsert(new DatabaseVersionInfo { Version = migration.Version, VersionInstallDate = TimeHelper.Now });
                current = migration.Version;
                results.UgradePerformed = true;
            }

            results.CurrentVersion = current;
            Logger.Info($"Database version {results.InitialVersion?.ToString() ?? "none"} -> {results.CurrentVersion}");
            return results;
        }

        /// <summary>
        /// Called at start-up: migrates the database; when it was upgraded, the app shows the data
        /// migration page with these results.
        /// </summary>
        public Task<MigrationResults> CheckForDataMigrationAsync() => RunMigrations();
    }
}
