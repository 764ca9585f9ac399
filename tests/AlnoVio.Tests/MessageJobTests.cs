/*
 * Checks messages against a newly started API server with its own store folder. InitializeAsync
 * launches the app signed in and pulls message definitions, so message 601 is in the local data
 * before any test looks for it. One test answers a message through MessagePage's view model and
 * reads the stored response back from the server. The other delivers two Firebase pushes, fires
 * the first one's alarm and notification, and waits for MessagePage to show it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Services;
using AlnoVio.Cross;
using AlnoVio.Cross.Droid;
using AlnoVio.Cross.Presenters;
using AlnoVio.Cross.ViewModels;
using AlnoVio.Cross.Views;
using AlnoVio.Stubs.ApiServer;
using Android.App;
using Android.Content;
using Firebase.Messaging;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace AlnoVio.Tests
{
    /// <summary>
    /// Messages: the message page's view model as the page gets it from AndroidApp's
    /// container, and a message push through alarm and notification, against the server
    /// replacement on a free loopback port.
    /// </summary>
    public class MessageJobTests : IAsyncLifetime
    {
        WebApplication _server;
        ISettingsService _settings;
        IMessageService _messages;

        public async Task InitializeAsync()
        {
            // A separate store folder for each instance keeps responses from other runs out of the
            // single-entry assertion below.
            _server = await ApiServerHost.StartAsync("http://127.0.0.1:0", storeDir: Path.Combine(Path.GetTempPath(), "alnovio-message-store-" + Guid.NewGuid().ToString("N")));
            await TestApp.LaunchSignedIn(_server.Urls.First());
            _settings = App.Resolve<ISettingsService>();
            _messages = App.Resolve<IMessageService>();
            await _messages.PullMessageDefinitions(null);
        }

        public async Task DisposeAsync()
        {
            _settings.Remove(SettingsKeys.ApiBaseUrlOverride);
            await _server.DisposeAsync();
        }

        [Fact]
        public async Task ReplyToAMessageReachesTheServerUnderThatMessage()
        {
            // Single fails unless exactly one message has external id 601.
            var presenter = new ClientMessagePresenter((await _messages.GetMessages(true)).Single(m => m.ExternalMessageId == 601));
            // The view model is taken from the page's BindingContext so it is the one the page
            // itself builds.
            var message = (MessageViewModel)new MessagePage(presenter).BindingContext;

            message.ClientResponse = "Read and understood.";
            // After a successful acknowledgement, the message should also drop out of the list
            // that GetMessages returns.
            Assert.True(await message.Acknowledged(presenter));

            using var http = new HttpClient();
            var stored = Assert.Single(JArray.Parse(await http.GetStringAsync(_server.Urls.First() + "/_store/message_responses")));
            Assert.Equal(601, (int)stored["message_id"]);
            Assert.Equal("Read and understood.", (string)stored["body"]["response"]);
            Assert.DoesNotContain(await _messages.GetMessages(true), m => m.ExternalMessageId == 601);
        }

        [Fact]
        public async Task MessagePushOpensThatMessageFromItsNotification()
        {
            await FirebaseMessaging.Deliver(new RemoteMessage.Builder(AndroidHost.PackageName)
                .AddData("response_required", "true").AddData("id", "601")
                .AddData("title", "New allergen labels").AddData("body", "Please confirm you read this.").Build());
            // A second message in the same minute gets its own alarm and leaves the first one's.
            await FirebaseMessaging.Deliver(new RemoteMessage.Builder(AndroidHost.PackageName)
                .AddData("response_required", "false").AddData("id", "602")
                .AddData("title", "Fridge rota").AddData("body", "New rota from Monday.").Build());
            // Checking that 602's alarm exists before looking up 601's shows that the second
            // delivery did not replace the first.
            Assert.Contains(AndroidHost.AlarmManager.Alarms, a => a.Operation.Intent.GetIntExtra("message_exteranl_id", 0) == 602);

            var alarm = Assert.Single(AndroidHost.AlarmManager.Alarms, a => a.Operation.Intent.GetIntExtra("message_exteranl_id", 0) == 601);
            // Cancelled first so that only the manual Send below delivers it.
            AndroidHost.AlarmManager.Cancel(alarm.Operation);
            alarm.Operation.Send();
            // Last picks the newest notification with this title in case an earlier one is still
            // posted.
            var notification = AndroidHost.NotificationManager.Notifications.Values.Last(n => n.Title == "New allergen labels");
            notification.ContentIntent.Send();
            // Sending the content intent only records an activity start. Launching that recorded
            // intent is what brings the app forward on the message.
            AndroidHost.Launch(AndroidHost.StartedActivities.Last());

            // Up to 200 polls at 50 ms, about ten seconds, for navigation to finish.
            for (var i = 0; i < 200 && !(FormsPlatform.CurrentPage is MessagePage); i++)
                await Task.Delay(50);
            var shown = Assert.IsType<MessagePage>(FormsPlatform.CurrentPage);
            var message = (MessageViewModel)shown.BindingContext;
            Assert.Equal("New allergen labels", message.Title);
            Assert.True(message.ClientResponseRequired);
        }
    }
}
