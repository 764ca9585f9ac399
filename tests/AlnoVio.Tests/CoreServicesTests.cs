/*
 * Exercises the core services directly, wired together by hand, on the SQLite database and a fresh
 * server replacement per test. InitializeAsync stops any running app, wipes the account data and
 * starts the server on a free port. It then points the settings at that server and builds the
 * service graph, using Defaults proxies for the platform services. The checklist tests save a
 * definition with one weekly interval and let CreateChecklists turn it into today's lists. The
 * task and message tests sign in first, then check a push followed by a pull.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using AlnoVio.Core;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Data;
using AlnoVio.Core.Models;
using AlnoVio.Core.Services;
using AlnoVio.Stubs.ApiServer;
using Microsoft.AspNetCore.Builder;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;

namespace AlnoVio.Tests
{
    /// <summary>
    /// ChecklistService, CustomerTaskResponseService and MessageService on the SQLite database in
    /// the temp data folder; tasks and messages against the server replacement on a free loopback
    /// port. Platform-only services answer with defaults.
    /// </summary>
    public class CoreServicesTests : IAsyncLifetime
    {

        /// <summary>
        /// xUnit creates a new instance of the class for each test, so every test gets its own
        /// service objects.
        /// </summary>
        readonly SettingsService _settings = new SettingsService();
        readonly SqliteRensaZaDatabase _db = new SqliteRensaZaDatabase();
        readonly ITimeService _time;
        WebApplication _server;
        ApiDataService _api;
        ChecklistService _checklists;
        CustomerTaskResponseService _tasks;
        MessageService _messages;
        AuthenticationService _auth;
        BluetoothService _bluetooth;

        public CoreServicesTests()
        {
            // The tests take their today from this service's network time.
            _time = new TimeService(new SystemTimeService(), _settings);
        }

        /// <summary>Leaves no account data behind: the database and the account's settings (hashes, tokens).</summary>
        void ClearAccount()
        {
            // Wipes every table first, then removes the settings listed as account specific.
            _db.ClearAllData();
            foreach (var key in SettingsKeys.AccountSpecificKeys)
                _settings.Remove(key);
        }

        public async Task InitializeAsync()
        {
            // The running app uses the same database and settings, so it is stopped before they
            // are cleared.
            TestApp.Stop();
            ClearAccount();
            _server = await ApiServerHost.StartAsync("http://127.0.0.1:0", storeDir: Path.Combine(Path.GetTempPath(), "alnovio-core-store-" + Guid.NewGuid().ToString("N")));
            // Points the API base URL setting at this server and resets the tokens, so no earlier
            // sign-in is reused.
            _settings.AddOrUpdate(SettingsKeys.ApiBaseUrlOverride, _server.Urls.First(), null);
            _settings.ResetTokens();

            var device = new DeviceInfoServiceBase(_settings);
            var files = Default<IFileSystemService>();
            var notifications = Default<INotificationService>();
            var dialogs = Default<IDialogService>();
            var locale = Default<ILocalizationService>();
            // One ApiDataService instance is shared by the services below, so they all reach the
            // same server and database.
            _api = new ApiDataService(new ApiClient(), device, files, new ApiDataCache(files), _settings, _db);
            _checklists = new ChecklistService(_api, _db, files, notifications, _time, locale, _settings, dialogs);
            _tasks = new CustomerTaskResponseService(_api, _db, _time, notifications, _settings, files);
            _messages = new MessageService(_api, _db, _time, _settings);
            var customerInfo = new CustomerInfoService(_db, _api, _settings, _time);
            // Maintenance takes the whole service set, including its own timed log and assessment
            // services; it is built here to be handed to AuthenticationService.
            var maintenance = new MaintenanceService(new ApiDataCache(files), _api, _checklists, _db, notifications,
                customerInfo, locale, device, files, new TimedLogService(_api, _db, _time, notifications, _settings), _time, _settings,
                new AssessmentService(_api, _db, files, notifications, _time, locale, _settings), _tasks, _messages, dialogs);
            // The Bluetooth service is kept in a field so that DisposeAsync can stop it.
            _auth = new AuthenticationService(_settings, _api, maintenance, customerInfo, device,
                _bluetooth = new BluetoothService(_settings, SqliteLoggingDatabase.SharedInstance), dialogs,
                Default<IPushNotificationRegistrationService>(), notifications, Default<ISyncService>());
        }

        public async Task DisposeAsync()
        {
            // The sign-in started the probe scan that the app stops when it goes to sleep.
            _bluetooth.Stop();
            ClearAccount();
            _settings.Remove(SettingsKeys.ApiBaseUrlOverride);
            await _server.DisposeAsync();
        }

        /// <summary>A definition with one interval whose weekly rule names the given day.</summary>
        ChecklistDefinition SaveDefinition(DateTime day, params ChecklistItemDefinition[] items)
        {
            // The interval runs from 06:00 to 22:00, and its weekly rule names the weekday as a
            // DayOfWeek number, where Sunday is 0.
            var definition = new ChecklistDefinition
            {
                ChecklistExternalId = 900,
                Name = "Fridge temps",
                Intervals = new List<ChecklistIntervalDefinition>
                {
                    new ChecklistIntervalDefinition
                    {
                        ExternalId = "9001", StartTime = TimeSpan.FromHours(6), EndTime = TimeSpan.FromHours(22),
                        ChecklistIntervalSchedules = new List<ChecklistIntervalSchedule>
                        {
                            new ChecklistIntervalSchedule { RuleType = "weekly", Interval = 1, Day = (int)day.DayOfWeek }
                        }
                    }
                },
                Items = items.ToList()
            };
            _checklists.SaveChecklistDefinition(definition);
            return definition;
        }

        /// <summary>
        /// A required item with limits 0 to 10, so the 42 entered in
        /// ValueOutOfBoundsIsStoredOutOfSpecAndUnsynced is out of spec.
        /// </summary>
        static ChecklistItemDefinition NumericItem() => new ChecklistItemDefinition
        {
            ExternalId = "9101", Name = "Walk-in cooler reading", Type = ChecklistItemType.Numeric,
            MinimumAllowedValue = 0, MaximumAllowedValue = 10, Required = true
        };

        [Fact]
        public void ScheduleDueTodayMakesOneChecklistWithItsItems()
        {
            var today = _time.NetworkTime.Date;
            SaveDefinition(today, NumericItem());

            // Calling twice for the same day must still leave exactly one checklist.
            _checklists.CreateChecklists(today);
            _checklists.CreateChecklists(today);

            var checklist = Assert.Single(_checklists.GetChecklists());
            Assert.Equal(today, checklist.StartDate);
            Assert.Equal("9001", checklist.Interval.ExternalId);
            Assert.Equal("Walk-in cooler reading", Assert.Single(_checklists.GetChecklistItems(checklist.Id)).Name);
        }

        [Fact]
        public void ScheduleForAnotherWeekdayMakesNone()
        {
            var today = _time.NetworkTime.Date;
            // Tomorrow's weekday does not match today, so no list is made.
            SaveDefinition(today.AddDays(1), NumericItem());

            _checklists.CreateChecklists(today);

            Assert.Empty(_checklists.GetChecklists());
        }

        [Fact]
        public async Task HolidayPausingListsMakesNone()
        {
            var today = _time.NetworkTime.Date;
            SaveDefinition(today, NumericItem());
            // A holiday that covers today all day and pauses list reminders, with its date in
            // yyyy-MM-dd form.
            _db.HolidayDefinitions.Upsert(new HolidayDefinition
            {
                Name = "Closed", StartDate = today.ToString("yyyy-MM-dd"), AllDay = true, PauseListReminders = true
            });
            // A customer info refresh that gets nothing (no tablet signed in) keeps the stored holiday.
            Assert.False(await new CustomerInfoService(_db, _api, _settings, _time).RefreshCustomerInfo(true));

            _checklists.CreateChecklists(today);

            Assert.Empty(_checklists.GetChecklists());
        }

        [Fact]
        public void ValueOutOfBoundsIsStoredOutOfSpecAndUnsynced()
        {
            var today = _time.NetworkTime.Date;
            SaveDefinition(today, NumericItem());
            _checklists.CreateChecklists(today);
            var checklist = _checklists.GetChecklists().Single();
            var item = _checklists.GetChecklistItems(checklist.Id).Single();

            // The value gets the item's own limits, and 42 lies above the maximum of 10.
            _checklists.SetValue(item, new NumericChecklistValue("42", item.MinimumAllowedValue, item.MaximumAllowedValue));

            // The entry keeps the raw text and stays unsynced, which marks the whole checklist as
            // needing a sync; the item itself shows the out-of-spec status too.
            var entry = _checklists.GetLastSavedChecklistEntry(item.Id);
            Assert.Equal(InSpecStatus.OutOfSpec, entry.IsInSpec);
            Assert.Equal("42", entry.RawValue);
            Assert.False(entry.IsSynced);
            Assert.True(_checklists.IsChecklistSyncNeeded(checklist.Id));
            Assert.Equal(InSpecStatus.OutOfSpec, _checklists.GetChecklistItem(item.Id).IsInSpec);
        }

        [Fact]
        public async Task NewTaskIsPushedAndComesBackOnTheNextPull()
        {
            // Signs in to the server replacement and waits with TestApp.Settled before the push.
            await _auth.Save("demo", "manager", "alnovio");
            await TestApp.Settled();
            var photo = Path.Combine(Path.GetTempPath(), "alnovio-task-" + Guid.NewGuid().ToString("N") + ".jpg");
            // A four-byte file with a .jpg name is attached as the task's image; after the push,
            // that image must carry an S3 key.
            File.WriteAllBytes(photo, new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });

            var entry = await _tasks.PushTaskEntry(new TaskMessage { Title = "Fix the fridge door", Description = "The seal is torn.", Date = DateTime.Now },
                new List<SliderImage> { new SliderImage { ImageUrl = photo } });
            // Pulling refreshes the tasks from the server, and the pushed task must be among them.
            await _tasks.PullTaskDefinitions(null);

            Assert.True(entry.IsSynced);
            Assert.NotNull(Assert.Single(entry.Images).S3Key);
            Assert.Contains(_tasks.GetTasks(true), t => t.Title == "Fix the fridge door" && t.Description == "The seal is torn.");
        }

        [Fact]
        public async Task MessageReplyIsPushedAndComesBackOnTheNextPull()
        {
            await _auth.Save("demo", "manager", "alnovio");
            await TestApp.Settled();
            // Message 601 has to arrive through this pull before it can be answered.
            await _messages.PullMessageDefinitions(null);
            var message = (await _messages.GetMessages(true)).Single(m => m.ExternalMessageId == 601);

            var entry = await _messages.PushMessageEntry(message, "Read and understood.");
            // Deleting the local entries means any reply found after the next pull came from the
            // server, not from the push.
            _db.ClientMessageEntries.DeleteAll();
            await _messages.PullMessageDefinitions(null);

            Assert.True(entry.IsSynced);
            var reply = Assert.Single(_db.ClientMessageEntries.GetAll());
            Assert.Equal("Read and understood.", reply.Response);
            Assert.True(reply.IsSynced);
            // Once replied to, message 601 is no longer among the messages GetMessages(true)
            // returns.
            Assert.DoesNotContain(await _messages.GetMessages(true), m => m.ExternalMessageId == 601);
        }

        /// <summary>
        /// Builds an instance of T whose calls are all handled by ApiClientTests.Defaults.
        /// </summary>
        static T Default<T>() => DispatchProxy.Create<T, ApiClientTests.Defaults>();
    }
}
