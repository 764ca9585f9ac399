/*
 * Checks the dashboard web portal from end to end. Each test launches the app signed in against a
 * newly started API server. It builds an AuthenticatedWebView from DashboardViewModel's default
 * address, attaches the renderer, authenticates, and then inspects the native control the renderer
 * holds. The second test also submits a form inside the page and reads back what the server stored
 * through its /_store endpoint. The settings service is resolved only after the launch.
 * DisposeAsync removes the API base URL override so a later launch goes back to the app's normal
 * address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Services;
using AlnoVio.Cross;
using AlnoVio.Cross.Controls;
using AlnoVio.Cross.Droid;
using AlnoVio.Cross.Droid.Renderers;
using AlnoVio.Cross.ViewModels;
using AlnoVio.Stubs.ApiServer;
using AlnoVio.Stubs.Device;
using Android.App;
using Android.Content;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace AlnoVio.Tests
{
    /// <summary>
    /// The dashboard portal: DashboardViewModel from AndroidApp's container picks the address,
    /// AuthenticatedWebViewRenderer loads it in the web view stand-in from the server replacement.
    /// </summary>
    public class DashboardTests : IAsyncLifetime
    {
        WebApplication _server;
        ISettingsService _settings;

        public async Task InitializeAsync()
        {
            // Port 0 lets the operating system choose a free port. The address actually bound is
            // read back from Urls once the server has started, so no fixed port is needed.
            _server = await ApiServerHost.StartAsync("http://127.0.0.1:0");
            // The first bound URL becomes the app's API address for sign-in.
            await TestApp.LaunchSignedIn(_server.Urls.First());
            _settings = App.Resolve<ISettingsService>();
        }

        public async Task DisposeAsync()
        {
            // The override is removed before the server stops so a later launch does not keep the
            // address of a port that will no longer listen.
            _settings.Remove(SettingsKeys.ApiBaseUrlOverride);
            await _server.DisposeAsync();
        }

        [Fact]
        public async Task DashboardRequestCarriesTheSignedInAccountsTokenAndGroup()
        {
            var viewModel = App.Resolve<DashboardViewModel>();
            var view = new AuthenticatedWebView { AuthUri = viewModel.DefaultUri.AbsoluteUri };
            var renderer = new AuthenticatedWebViewRenderer();
            // Attaching the view first gives renderer.Control a value to inspect after
            // Authenticate.
            renderer.SetElement(view);

            view.Authenticate(viewModel.Username, viewModel.Password, viewModel.AuthToken);

            var web = renderer.Control;
            Assert.Equal(_server.Urls.First() + "/groups/12/location_dashboard", web.Url);
            Assert.Equal("Bearer " + _settings.GetUserToken().AuthToken, web.LastHeaders["Authorization"]);
            // The page loads asynchronously. This polls up to 100 times at 50 ms, about five
            // seconds, until HTML arrives; the asserts below fail if it never does.
            for (var i = 0; i < 100 && web.Html == null; i++)
                await Task.Delay(50);
            Assert.Equal(200, web.StatusCode);
            Assert.Contains("Signed in as Morgan Manager", web.Html);
        }

        [Fact]
        public async Task ResolvingAnAlertRePostsTheCapturedFormWithTheCsrfTokenAndSessionCookie()
        {
            var viewModel = App.Resolve<DashboardViewModel>();
            var view = new AuthenticatedWebView { AuthUri = viewModel.DefaultUri.AbsoluteUri };
            var renderer = new AuthenticatedWebViewRenderer();
            renderer.SetElement(view);
            view.Authenticate(viewModel.Username, viewModel.Password, viewModel.AuthToken);
            var web = renderer.Control;
            for (var i = 0; i < 100 && web.Html == null; i++)
                await Task.Delay(50);
            // The CSRF token is read from the page's meta tag so it can be compared with what the
            // submit sends, both in the form body and in the header.
            var csrf = Regex.Match(web.Html, "name=\"csrf-token\" content=\"([^\"]+)\"").Groups[1].Value;

            // The person submits the alert's resolve form; the device's web engine answers the renderer's capture script.
            await Task.Run(() => WebEngine.Submit(web, "edit_alert_17", new[] { new KeyValuePair<string, string>("alert[handled_description]", " Moved stock ") }));

            using var http = new HttpClient();
            JsonArray stored = null;
            // Polls the server's store for up to about five seconds until the resolve post
            // appears.
            for (var i = 0; i < 100 && (stored == null || stored.Count == 0); i++)
            {
                await Task.Delay(50);
                stored = JsonNode.Parse(await http.GetStringAsync(_server.Urls.First() + "/_store/resolve_alerts")).AsArray();
            }
            var entry = Assert.Single(stored);
            Assert.Equal("/groups/12/resolve_alerts/17", (string)entry["path"]);
            // The submitted value " Moved stock " is expected to arrive trimmed.
            Assert.Equal("Moved stock", (string)entry["body"]["alert[handled_description]"]);
            Assert.Equal("1", (string)entry["body"]["alert[handled]"]);
            Assert.Equal(csrf, (string)entry["body"]["authenticity_token"]);
            Assert.Equal(csrf, (string)entry["x_csrf_token"]);
            Assert.StartsWith("_portal_session=", (string)entry["cookie"]);
            // After the post, the web view is expected to move on to the triggered alerts list,
            // and this waits for that URL.
            for (var i = 0; i < 100 && !web.Url.EndsWith("/groups/12/triggered_alerts"); i++)
                await Task.Delay(50);
            Assert.Equal(_server.Urls.First() + "/groups/12/triggered_alerts", web.Url);
        }
    }
}
