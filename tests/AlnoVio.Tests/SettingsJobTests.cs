/*
 * Checks the settings and utility screens against a newly started API server with its own store
 * folder. The first test is a port probe through IDeviceInfoService. The second runs a backup
 * through UtilityPage's view model and reads the uploaded file list back from the server. The
 * third flips SettingsPage's categories switch and reads the result through a newly resolved
 * checklist selection view model. Each page is constructed directly and its BindingContext is cast
 * to the view model under test.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using AlnoVio.Core;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Services;
using AlnoVio.Cross;
using AlnoVio.Cross.Services;
using AlnoVio.Cross.Droid;
using AlnoVio.Cross.ViewModels;
using AlnoVio.Cross.Views;
using AlnoVio.Stubs.ApiServer;
using Android.App;
using Android.Content;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace AlnoVio.Tests
{
    /// <summary>
    /// Settings and Utility pages, their view models as the pages get them from AndroidApp's
    /// container, against the server replacement on a free loopback port.
    /// </summary>
    public class SettingsJobTests : IAsyncLifetime
    {
        WebApplication _server;
        ISettingsService _settings;

        public async Task InitializeAsync()
        {
            _server = await ApiServerHost.StartAsync("http://127.0.0.1:0", storeDir: Path.Combine(Path.GetTempPath(), "alnovio-settings-store-" + Guid.NewGuid().ToString("N")));
            await TestApp.LaunchSignedIn(_server.Urls.First());
            _settings = App.Resolve<ISettingsService>();
        }

        public async Task DisposeAsync()
        {
            _settings.Remove(SettingsKeys.ApiBaseUrlOverride);
            await _server.DisposeAsync();
        }

        [Fact]
        public async Task NetworkCheckReportsWhatListensAtTheAddressAndPortGiven()
        {
            var device = App.Resolve<IDeviceInfoService>();
            var port = new Uri(_server.Urls.First()).Port;

            // The first probe passes the full URL as the address and the second a bare host, so
            // both forms are exercised.
            Assert.True(await device.IsPortOpen(_server.Urls.First(), port));
            // The server listens on 127.0.0.1 only: nothing answers on another loopback address.
            Assert.False(await device.IsPortOpen("127.0.0.2", port));
        }

        [Fact]
        public async Task UtilityBackupUploadsTheMainAndTheLogDatabaseToTheServer()
        {
            var utility = (UtilityViewModel)new UtilityPage().BindingContext;

            await utility.BackupCommand.ExecuteAsync(null);

            using var http = new HttpClient();
            var files = await http.GetStringAsync(_server.Urls.First() + "/_store/files");
            // Uploads are expected under the demo account folder and this device's unique id.
            var folder = "/database/demo/" + App.Resolve<IDeviceInfoService>().UniqueDeviceId + "/AlnoVio";
            // One name ends in a digit then .db3 for the main database, and another ends in
            // Logging.db3 for the log database. The character class keeps the match from running
            // past a quote in the returned text.
            Assert.Matches(folder + @"[^""]*\d\.db3", files);
            Assert.Matches(folder + @"[^""]*Logging\.db3", files);
            // The default of true means a missing key fails. A successful backup must store false
            // for both flags.
            Assert.False(_settings.GetBool("PrimaryDBNeedsUpload", true));
            Assert.False(_settings.GetBool("LogDBNeedsUpload", true));
        }

        [Fact]
        public void CategoriesSettingPicksTheChecklistPagesFirstView()
        {
            var settings = (SettingsViewModel)new SettingsPage().BindingContext;

            settings.CategoriesAsDefault = true;
            // Resolved again after each change so the assertion sees a view model built under that
            // setting.
            var checklists = ServiceLocator.Current.ResolveViewModel<ChecklistSelectionViewModel>();
            Assert.True(checklists.DisplayCategories);
            Assert.False(checklists.DisplayChecklists);

            settings.CategoriesAsDefault = false;
            checklists = ServiceLocator.Current.ResolveViewModel<ChecklistSelectionViewModel>();
            Assert.True(checklists.DisplayChecklists);
        }
    }
}
