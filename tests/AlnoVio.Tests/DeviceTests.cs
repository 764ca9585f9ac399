/*
 * Starts the whole device program on an empty data folder and checks that the app opens on the
 * account settings page with the registration title on screen. TestApp.Stop runs first so no
 * earlier launch owns Application.Current. The finally block points the data folder variable back
 * at the shared test folder for later tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlnoVio.Core.Resources;
using AlnoVio.Cross.Droid;
using AlnoVio.Cross.Views;
using AlnoVio.Stubs;
using AlnoVio.Stubs.ApiServer;
using AlnoVio.Stubs.Device;
using Xunit;

namespace AlnoVio.Tests
{
    /// <summary>The start: the device program's host launches the app from its manifest, as the README's command does.</summary>
    public class DeviceTests
    {
        [Fact]
        public async Task Launch_on_a_fresh_data_folder_shows_the_account_page()
        {
            TestApp.Stop();
            var server = await ApiServerHost.StartAsync("http://127.0.0.1:0");
            try
            {
                // A new GUID on each run keeps the folder empty.
                var dataDir = Path.Combine(Path.GetTempPath(), "alnovio-device-tests-" + Guid.NewGuid().ToString("N"));

                var device = DeviceHost.Start(server.Urls.First(), dataDir);

                Assert.IsType<AndroidApp>(Xamarin.Forms.Application.Current);
                Assert.IsType<AccountSettingsPage>(device.CurrentPage);
                Assert.Contains(AppResources.RegisterTitle, device.Screen());
            }
            finally
            {
                Environment.SetEnvironmentVariable(AppDataFolder.EnvironmentVariable, TestHost.DataDir);
                await server.DisposeAsync();
            }
        }
    }
}
