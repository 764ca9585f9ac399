/*
 * Tests the data migrations and the checklist selection page against the SQLite database. Each
 * test assigns a small Autofac container to App.Container so that App.Resolve supplies the objects
 * under test with their dependencies. LegacyDatabase empties the tables the migrations touch and
 * leaves one checklist definition and one entry with a resend scheduled, which the migrations are
 * checked against. In the migration tests the server-side services are Unreachable proxies that
 * throw on every call, so a migration that needs the server fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using AlnoVio.Core;
using AlnoVio.Core.Data;
using AlnoVio.Core.Models;
using AlnoVio.Core.Services;
using AlnoVio.Cross;
using AlnoVio.Cross.Migration;
using AlnoVio.Cross.ViewModels;
using Autofac;
using Xunit;

namespace AlnoVio.Tests
{
    /// <summary>
    /// 002's own jobs, with the classes App.ConfigureDependencies registers and the SQLite database
    /// in the test data folder.
    /// </summary>
    public class CrossTests
    {
        /// <summary>These tests use the database and App.Container without the app: the app an earlier test left running is taken down first.</summary>
        public CrossTests() => TestApp.Stop();

        /// <summary>
        /// The migration part of App.ConfigureDependencies. Migration_003 asks the server only when
        /// no multiple-choice option is stored; the server side here fails every call.
        /// </summary>
        static IMigrationManager MigrationManagerFor(IRensaZaDatabase db)
        {
            // App.Container is replaced outright, and App.Resolve reads from it, so this must
            // happen before the manager is resolved.
            var builder = new ContainerBuilder();
            builder.RegisterInstance(db).As<IRensaZaDatabase>();
            builder.RegisterType<Migrations>().As<IMigrations>().SingleInstance();
            builder.RegisterType<MigrationManager>().As<IMigrationManager>().SingleInstance();
            // Adds the registrations the migration classes bring with them.
            Migrations.ConfigureMigrationDependencies(builder);
            builder.RegisterInstance(DispatchProxy.Create<IApiDataCache, Unreachable>());
            builder.RegisterInstance(DispatchProxy.Create<IApiDataService, Unreachable>());
            App.Container = builder.Build();
            return App.Resolve<IMigrationManager>();
        }

        static SqliteRensaZaDatabase LegacyDatabase(out ChecklistItemEntry entry)
        {
            var db = new SqliteRensaZaDatabase();
            // With no version rows the database has no recorded version, which is why the first
            // run reports InitialVersion as null.
            db.DatabaseVersionInfo.DeleteAll();
            db.LocalChecklistNames.DeleteAll();
            db.ChecklistDefinitions.DeleteAll();
            db.MultipleChoiceOptions.DeleteAll();
            db.ChecklistItemEntries.DeleteAll();
            db.ChecklistDefinitions.Upsert(new ChecklistDefinition { Name = "Walk-in cooler" });
            // The flag starts set so that the test can see a migration clear it.
            entry = new ChecklistItemEntry { ResendScheduled = true };
            db.ChecklistItemEntries.Upsert(entry);
            return db;
        }

        [Fact]
        public async Task MigrationsRunOnceEachInVersionOrder()
        {
            var db = LegacyDatabase(out var entry);
            // With an option already stored, Migration_003 has no reason to call the server, so
            // every migration can succeed.
            db.MultipleChoiceOptions.Upsert(new MultipleChoiceOption { Name = "Clean" });
            var manager = MigrationManagerFor(db);

            var first = await manager.CheckForDataMigrationAsync();

            // A first run from nothing applies versions 2, 3 and 4 and records each once, copies
            // the definition name to a local checklist name, and clears the resend flag.
            Assert.True(first.UgradePerformed);
            Assert.Null(first.InitialVersion);
            Assert.Equal(4, first.CurrentVersion);
            Assert.Equal(new[] { 2, 3, 4 }, db.DatabaseVersionInfo.GetAll().Select(v => v.Version).OrderBy(v => v));
            Assert.Equal("Walk-in cooler", Assert.Single(db.LocalChecklistNames.GetAll()).Value);
            Assert.False(db.ChecklistItemEntries.Get(entry.Id).ResendScheduled);

            // Setting the flag again shows that a second run applies nothing: there are still 3
            // version rows and the flag stays set.
            entry.ResendScheduled = true;
            db.ChecklistItemEntries.Upsert(entry);
            var second = await manager.CheckForDataMigrationAsync();

            Assert.False(second.UgradePerformed);
            Assert.Equal(4, second.InitialVersion);
            Assert.Equal(3, db.DatabaseVersionInfo.Count());
            Assert.True(db.ChecklistItemEntries.Get(entry.Id).ResendScheduled);
        }

        [Fact]
        public async Task AFailingMigrationStopsTheRunAndRunsAgainNextTime()
        {
            var db = LegacyDatabase(out var entry);
            var manager = MigrationManagerFor(db);

            var failed = await manager.CheckForDataMigrationAsync();

            // Without an option stored, version 3 fails, so the run stops at 2, only 2 is recorded
            // and the resend flag stays set.
            Assert.True(failed.HasErrors);
            Assert.Equal(2, failed.CurrentVersion);
            Assert.Equal(new[] { 2 }, db.DatabaseVersionInfo.GetAll().Select(v => v.Version));
            Assert.True(db.ChecklistItemEntries.Get(entry.Id).ResendScheduled);

            // Once an option is stored, the next run goes on from the recorded version 2 and
            // finishes at 4.
            db.MultipleChoiceOptions.Upsert(new MultipleChoiceOption { Name = "Clean" });
            var retried = await manager.CheckForDataMigrationAsync();

            Assert.False(retried.HasErrors);
            Assert.Equal(4, retried.CurrentVersion);
            Assert.False(db.ChecklistItemEntries.Get(entry.Id).ResendScheduled);
        }

        [Fact]
        public async Task ChecklistSelectionListsTodaysChecklistsWithTheirProgress()
        {
            var db = new SqliteRensaZaDatabase();
            db.Checklists.DeleteAll();
            db.ChecklistItems.DeleteAll();
            // Only today's list should be shown, not the one dated a week ago; one of its two
            // required items is complete, which gives Partial at 50 percent.
            var today = new Checklist { Name = "Opening checks", DefinitionId = 9001, FilterCategory = "Kitchen", StartDate = DateTime.Today, IsStarted = true };
            db.Checklists.Upsert(today);
            db.Checklists.Upsert(new Checklist { Name = "Last week's closing", DefinitionId = 9002, StartDate = DateTime.Today.AddDays(-7) });
            db.ChecklistItems.Upsert(new ChecklistItem { ChecklistId = today.Id, Name = "Fridge", Required = true, IsCompleted = true });
            db.ChecklistItems.Upsert(new ChecklistItem { ChecklistId = today.Id, Name = "Freezer", Required = true });

            // The classes App.ConfigureDependencies registers for this page; the platform's own
            // services (AndroidApp's) are not used by the list and answer with defaults.
            var builder = new ContainerBuilder();
            builder.RegisterInstance(db).As<IRensaZaDatabase>();
            builder.RegisterType<SettingsService>().As<ISettingsService>().SingleInstance();
            builder.RegisterType<ChecklistService>().As<IChecklistService>().SingleInstance();
            builder.RegisterType<TimeService>().As<ITimeService>().SingleInstance();
            builder.RegisterType<SystemTimeService>().As<ISystemTimeService>().SingleInstance();
            builder.RegisterType<ChecklistSelectionViewModel>();
            // Each of these services gets a Defaults proxy, made by DefaultOf from a Type known
            // only at run time.
            foreach (var service in new[] { typeof(IApp), typeof(IApiDataService), typeof(IFileSystemService), typeof(INotificationService),
                                            typeof(ILocalizationService), typeof(IDialogService), typeof(IBluetoothService),
                                            typeof(IMaintenanceService), typeof(IDeviceInfoService) })
                builder.RegisterInstance(DefaultOf(service)).As(service);
            App.Container = builder.Build();

            var viewModel = App.Resolve<ChecklistSelectionViewModel>();
            await viewModel.Refresh();

            var listed = Assert.Single(viewModel.Checklists);
            Assert.Equal("Opening checks", listed.Name);
            Assert.Equal(ChecklistStatus.Partial, listed.Status);
            Assert.Equal(50, listed.RequiredProgressPercentage);
            Assert.Equal("Kitchen", Assert.Single(viewModel.ChecklistCategories).Name);

            // Filtering on a category that no list has leaves the shown list empty.
            viewModel.ShowFilteredChecklists("Elsewhere");
            Assert.Empty(viewModel.Checklists);
        }

        /// <summary>
        /// DispatchProxy.Create&lt;T, TProxy&gt;() is generic, so reflection fills in both type
        /// arguments and invokes it as a static method.
        /// </summary>
        static object DefaultOf(Type service) =>
            typeof(DispatchProxy).GetMethod(nameof(DispatchProxy.Create), Type.EmptyTypes)
                .MakeGenericMethod(service, typeof(ApiClientTests.Defaults)).Invoke(null, null);

        /// <summary>
        /// A server that cannot be reached: every call fails.
        /// </summary>
        public class Unreachable : DispatchProxy
        {
            protected override object Invoke(MethodInfo targetMethod, object[] args)
            {
                // Each call throws HttpRequestException with the method's name, so a migration
                // that calls the server fails.
                throw new System.Net.Http.HttpRequestException("No server in this test: " + targetMethod.Name);
            }
        }
    }
}
