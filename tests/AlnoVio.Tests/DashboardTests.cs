using System;
using System.Linq;
using System.Threading.Tasks;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Services;
using AlnoVio.Cross;
using AlnoVio.Cross.Controls;
using AlnoVio.Cross.Droid;
using AlnoVio.Cross.Droid.Renderers;
using AlnoVio.Cross.ViewModels;
using AlnoVio.Stubs.ApiServer;
using Android.App;
using Android.Content;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace AlnoVio.Tests
{
    /// <summary>
    /// The dashboard portal (J11): DashboardViewModel from AndroidApp's container picks the address,
    /// AuthenticatedWebViewRenderer loads it in the web view stand-in from the server replacement.
    /// </summary>
    public class DashboardTests : IAsyncLifetime
    {
        WebApplication _server;
        ISettingsService _settings;

        public async Task InitializeAsync()
        {
            AndroidHost.Launch(new Intent(AndroidHost.Application, typeof(MainActivity)));
            _server = await ApiServerHost.StartAsync("http://127.0.0.1:0");
            _settings = App.Resolve<ISettingsService>();
            _settings.AddOrUpdate(SettingsKeys.ApiBaseUrlOverride, _server.Urls.First(), null);
            await App.Resolve<IAuthenticationService>().Save("demo", "manager", "alnovio");
        }

        public async Task DisposeAsync()
        {
            _settings.Remove(SettingsKeys.ApiBaseUrlOverride);
            await _server.DisposeAsync();
        }

        [Fact]
        public async Task DashboardRequestCarriesTheSignedInAccountsTokenAndGroup()
        {
            var viewModel = App.Resolve<DashboardViewModel>();
            var view = new AuthenticatedWebView { AuthUri = viewModel.DefaultUri.AbsoluteUri };
            var renderer = new AuthenticatedWebViewRenderer();
            renderer.SetElement(view);

            view.Authenticate(viewModel.Username, viewModel.Password, viewModel.AuthToken);

            var web = renderer.Control;
            Assert.Equal(_server.Urls.First() + "/groups/12/location_dashboard", web.Url);
            Assert.Equal("Bearer " + _settings.GetUserToken().AuthToken, web.LastHeaders["Authorization"]);
            for (var i = 0; i < 100 && web.Html == null; i++)
                await Task.Delay(50);
            Assert.Equal(200, web.StatusCode);
            Assert.Contains("Signed in as Morgan Manager", web.Html);
        }
    }
}
