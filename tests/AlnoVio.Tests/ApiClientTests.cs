/*
 * Each test gets a fresh server on a loopback port chosen by the OS. The shared settings are
 * pointed at that server through the base-URL override, after clearing tokens and the
 * checklist-definitions hash left by any earlier run. InitializeAsync wires the services by hand,
 * using Default proxies for interface-only dependencies. The tests call AuthenticationService.Save
 * or ApiDataService.RefreshTokens, then check the stored tokens, the database and the sign-out
 * callback. DisposeAsync stops the Bluetooth scan, removes the override and shuts the server.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Data;
using AlnoVio.Core.Services;
using AlnoVio.Stubs.ApiServer;
using Microsoft.AspNetCore.Builder;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;


namespace AlnoVio.Tests
{
    /// <summary>
    /// The API client against the server replacement on a free loopback port, with the services
    /// built from the classes App.ConfigureDependencies / AndroidApp register; platform-only ones
    /// (notifications, dialogs, sync, push registration, files, locale, tasks, messages) answer
    /// with defaults.
    /// </summary>
    public class ApiClientTests : IAsyncLifetime
    {

        WebApplication _server;
        readonly SettingsService _settings = new SettingsService();
        readonly SqliteRensaZaDatabase _db = new SqliteRensaZaDatabase();
        ApiDataService _api;
        AuthenticationService _auth;
        BluetoothService _bluetooth;

        public async Task InitializeAsync()
        {
            // Stops any app instance a previous test launched before these hand-built services are
            // used.
            TestApp.Stop();
            // Port 0 lets the OS pick a free port, and the bound address is read back from
            // _server.Urls on the next line.
            _server = await ApiServerHost.StartAsync("http://127.0.0.1:0");
            _settings.AddOrUpdate(SettingsKeys.ApiBaseUrlOverride, _server.Urls.First(), null);
            _settings.ResetTokens();
            _settings.Remove(SettingsKeys.ChecklistDefinitionsHash);

            var device = new DeviceInfoServiceBase(_settings);
            var files = Default<IFileSystemService>();
            var notifications = Default<INotificationService>();
            var dialogs = Default<IDialogService>();
            var locale = Default<ILocalizationService>();
            var time = new TimeService(new SystemTimeService(), _settings);
            // ApiDataService and MaintenanceService each get their own ApiDataCache over the same
            // file service.
            _api = new ApiDataService(new ApiClient(), device, files, new ApiDataCache(files), _settings, _db);
            var customerInfo = new CustomerInfoService(_db, _api, _settings, time);
            var maintenance = new MaintenanceService(new ApiDataCache(files), _api,
                new ChecklistService(_api, _db, files, notifications, time, locale, _settings, dialogs), _db, notifications,
                customerInfo, locale, device, files, new TimedLogService(_api, _db, time, notifications, _settings), time, _settings,
                new AssessmentService(_api, _db, files, notifications, time, locale, _settings),
                Default<ICustomerTaskResponseService>(), Default<IMessageService>(), dialogs);
            _auth = new AuthenticationService(_settings, _api, maintenance, customerInfo, device,
                _bluetooth = new BluetoothService(_settings, SqliteLoggingDatabase.SharedInstance), dialogs,
                Default<IPushNotificationRegistrationService>(), notifications, Default<ISyncService>());
        }

        /// <summary>
        /// The override is removed so later code reading these settings does not aim at a server
        /// that has just been closed.
        /// </summary>
        public async Task DisposeAsync()
        {
            // The sign-in started the probe scan that the app stops when it goes to sleep.
            _bluetooth.Stop();
            _settings.Remove(SettingsKeys.ApiBaseUrlOverride);
            await _server.DisposeAsync();
        }

        [Fact]
        public async Task SignInStoresTokensAndPullsTheAccountsLists()
        {
            // Signs in with the server replacement's demo account. A successful sign-in also
            // leaves the account's checklist definitions in _db, as the asserts below check.
            await _auth.Save("demo", "manager", "alnovio");

            Assert.True(_settings.IsTokensValid());
            Assert.True(_settings.GetUserToken().AuthTokenExpiration > DateTime.UtcNow);
            var lists = _db.ChecklistDefinitions.GetAll().Select(d => d.Name).ToList();
            Assert.Contains("Opening Checks", lists);
            Assert.Contains("Closing Checks", lists);
        }

        [Fact]
        public async Task WrongPasswordLeavesTheTabletSignedOut()
        {
            // Only the third argument differs from the successful sign-in. The refusal does not
            // throw out of Save; it only leaves no valid tokens behind.
            await _auth.Save("demo", "manager", "not-the-password");

            Assert.False(_settings.IsTokensValid());
        }

        [Fact]
        public async Task RefusedTokenRunsTheSignOutPath()
        {
            var signedOut = false;
            // Registers the callback ApiDataService runs on its sign-out path; the flag shows
            // whether it ran.
            _api.SetupV3ApiDataService(() => { signedOut = true; return Task.CompletedTask; });
            // Both tokens have expiry times still in the future but were never issued by the
            // server.
            _settings.SetUserToken(new Core.Services.Responses.UserToken
            {
                AuthToken = "not.a-valid.token", RefreshToken = "not.a-valid.token",
                AuthTokenExpiration = DateTime.UtcNow.AddHours(1), RefreshTokenExpiration = DateTime.UtcNow.AddDays(1)
            });

            // The refusal reaches the caller as UnauthorizedAccessException, and the sign-out
            // callback has already run by then.
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _api.RefreshTokens(false, true));
            Assert.True(signedOut);
        }

        /// <summary>A platform service that answers every call with its type's default (completed tasks for Task).</summary>
        static T Default<T>() => DispatchProxy.Create<T, Defaults>();

        /// <summary>
        /// DispatchProxy.Create needs a non-sealed class with a parameterless constructor. Every
        /// call on the generated interface object is routed into Invoke.
        /// </summary>
        public class Defaults : DispatchProxy
        {
            protected override object Invoke(MethodInfo targetMethod, object[] args)
            {
                var type = targetMethod.ReturnType;
                if (type == typeof(Task))
                    return Task.CompletedTask;
                // For Task<T>, this builds Task.FromResult<T> by reflection with default(T). For
                // example, Task<bool> gives a finished task of false, and Task<string> a finished
                // task of null.
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
                {
                    var result = type.GetGenericArguments()[0];
                    return typeof(Task).GetMethod(nameof(Task.FromResult)).MakeGenericMethod(result)
                        .Invoke(null, new[] { result.IsValueType ? Activator.CreateInstance(result) : null });
                }
                // typeof(void) counts as a value type but cannot be instantiated, hence its
                // exclusion. Reference types give null, and other value types their zero value,
                // such as 0 for int.
                return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
            }
        }
    }
}
