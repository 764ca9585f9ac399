/*
 * Checks signing in and token handling against a newly started API server that signs tokens with a
 * known key. InitializeAsync launches the app signed in, so each test starts with stored tokens,
 * the demo account and pulled lists. The tests expire the access token locally, or forge an
 * expired but validly signed token and restart the app. The last test points the app at a server
 * with another key and expects the auth error, a sign-out, and no alert on the next start.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Data;
using AlnoVio.Core.Services;
using AlnoVio.Cross;
using AlnoVio.Cross.Droid;
using AlnoVio.Stubs.ApiServer;
using Android.App;
using Android.Content;
using Microsoft.AspNetCore.Builder;
using Xamarin.Forms.Internals;
using Xunit;

namespace AlnoVio.Tests
{
    /// <summary>
    /// Signing the tablet in: AuthenticationService and the API client as AndroidApp's container
    /// builds them, against the server replacement on a free loopback port.
    /// </summary>
    public class SignInTests : IAsyncLifetime
    {
        /// <summary>
        /// Shared with the server so that a test can re-sign edited tokens the server will still
        /// accept.
        /// </summary>
        const string SigningKey = "sign-in-tests-signing-key-0123456789abcdef";
        WebApplication _server;
        ISettingsService _settings;

        public async Task InitializeAsync()
        {
            _server = await ApiServerHost.StartAsync("http://127.0.0.1:0", signingKey: SigningKey);
            await TestApp.LaunchSignedIn(_server.Urls.First());
            _settings = App.Resolve<ISettingsService>();
        }

        public async Task DisposeAsync()
        {
            _settings.Remove(SettingsKeys.ApiBaseUrlOverride);
            await _server.DisposeAsync();
        }

        [Fact]
        public void SignInStoresTokensAndAccountAndPullsTheAccountsLists()
        {
            Assert.True(_settings.IsTokensValid());
            Assert.Equal("demo", _settings.GetString(SettingsKeys.AccountName, null));
            Assert.Contains(App.Resolve<IRensaZaDatabase>().ChecklistDefinitions.GetAll(), d => d.Name == "Opening Checks");
        }

        [Fact]
        public async Task StaleTokenIsExchangedForANewPair()
        {
            var stale = _settings.GetUserToken();
            // Only the stored expiry moves into the past; the token string itself is unchanged.
            stale.AuthTokenExpiration = DateTime.UtcNow.AddMinutes(-1);
            _settings.SetUserToken(stale);

            Assert.True(await App.Resolve<IApiDataService>().RefreshTokens(false, true));

            Assert.True(_settings.GetUserToken().AuthTokenExpiration > DateTime.UtcNow);
        }

        [Fact]
        public async Task StartWithAnExpiredAccessTokenStaysSignedIn()
        {
            // The tablet was off past its access token's expiry; the server still takes its refresh token.
            var held = _settings.GetUserToken();
            // The token is split on dots, and its middle segment, the base64url claims, is decoded
            // so that exp can be edited.
            var claims = System.Text.Json.Nodes.JsonNode.Parse(Microsoft.IdentityModel.Tokens.Base64UrlEncoder.Decode(held.AuthToken.Split('.')[1])).AsObject();
            // exp is in Unix seconds, and one minute ago makes the server see the token as expired
            // too.
            claims["exp"] = DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeSeconds();
            // Re-signed with the server's key so that only the expiry, not the signature, makes
            // the token stale.
            held.AuthToken = new Tokens(SigningKey).Sign(claims);
            held.AuthTokenExpiration = DateTime.UtcNow.AddMinutes(-1);
            _settings.SetUserToken(held);

            // Restarts from the launcher intent, then drains the main looper and waits for the app
            // to settle so start-up calls finish before the asserts.
            TestApp.Stop();
            AndroidHost.Launch(new Intent(AndroidHost.Application, typeof(MainActivity)));
            AndroidHost.MainLooper.Drain();
            await TestApp.Settled();

            Assert.Equal("demo", _settings.GetString(SettingsKeys.AccountName, null));
            Assert.True(_settings.IsTokensValid() && !_settings.IsTokenExpired());
        }

        [Fact]
        public async Task RefusedTokenShowsTheAuthErrorAndSignsOut()
        {
            // The server restarted with another signing key: the stored token is no longer its own.
            await using var restarted = await ApiServerHost.StartAsync("http://127.0.0.1:0", signingKey: "another-signing-key-0123456789abcdef");
            // The override sends the API client's calls to the restarted server.
            _settings.AddOrUpdate(SettingsKeys.ApiBaseUrlOverride, restarted.Urls.First(), null);
            string alert = null;
            void Answer(object dialog)
            {
                // Records the alert text and completes the dialog with true so the app's waiting
                // code can continue.
                if (dialog is AlertArguments a) { alert = a.Message; a.SetResult(true); }
            }
            AndroidHost.FormsDialogShown += Answer;
            try
            {
                await Assert.ThrowsAsync<UnauthorizedAccessException>(() => App.Resolve<IApiDataService>().RefreshTokens(false, true));

                Assert.Equal(AlnoVio.Core.Resources.AppResources.AuthError, alert);
                Assert.True(string.IsNullOrEmpty(_settings.GetString(SettingsKeys.AccountName, null)));
                // The username key depends on the runtime platform, so it is looked up with the
                // platform currently in effect.
                Assert.True(string.IsNullOrEmpty(_settings.GetString(SettingsKeys.Username(Xamarin.Forms.Device.RuntimePlatform), null)));
                Assert.False(_settings.IsTokensValid());

                // The next start, with nobody signed in, has no account call to refuse.
                alert = null;
                TestApp.Stop();
                AndroidHost.Launch(new Intent(AndroidHost.Application, typeof(MainActivity)));
                await TestApp.Settled();
                // Watches for about two seconds, draining the looper every 20 ms, so a late alert
                // from start-up would still be caught.
                for (var waited = 0; waited < 2000 && alert == null; waited += 20)
                {
                    await Task.Delay(20);
                    AndroidHost.MainLooper.Drain();
                }
                Assert.Null(alert);
            }
            finally
            {
                // Unsubscribing stops this handler from answering dialogs in later tests.
                AndroidHost.FormsDialogShown -= Answer;
            }
        }
    }
}
