/*
 * Registers the migration classes with Autofac and exposes them, resolved through App, as an
 * ordered list of versions 2, 3, then 4.
 */
using Autofac;
using AlnoVio.Core;
using AlnoVio.Core.Data;
using AlnoVio.Cross;
using AlnoVio.Cross.Services;
using AlnoVio.Logging;
using System.Collections.Generic;

namespace AlnoVio.Cross.Migration
{
    public class Migrations : IMigrations
    {
        private List<IMigrationAction> _migrationActions;
        /// <summary>
        /// Resolved once on first access and then cached; ConfigureMigrationDependencies must have
        /// registered the types on the builder before this point.
        /// </summary>
        public IEnumerable<IMigrationAction> MigrationActions => _migrationActions ?? (_migrationActions = LoadMigrationActions());

        public static void ConfigureMigrationDependencies(ContainerBuilder builder)
        {
            builder.RegisterType<Migration_002>().AsSelf();
            builder.RegisterType<Migration_003>().AsSelf();
            builder.RegisterType<Migration_004>().AsSelf();
        }

        private List<IMigrationAction> LoadMigrationActions()
        {
            var list = new List<IMigrationAction>
            {
                App.Resolve<Migration_002>(),
                App.Resolve<Migration_003>(),
                App.Resolve<Migration_004>(),
            };
            return list;
        }
    }
}
