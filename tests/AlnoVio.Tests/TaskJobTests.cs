/*
 * Drives the Tasks page's and a task page's view models end to end against a server replacement
 * that each test starts on a free loopback port with its own temporary store folder. Before each
 * test the app is relaunched signed in against that server, and afterwards the base URL override
 * is removed and the server disposed. The helpers wait for the camera before pressing the shutter,
 * poll for an alert by its message, and read back what the server stored under a kind through its
 * /_store/ path.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Resources;
using AlnoVio.Core.Services;
using AlnoVio.Cross;
using AlnoVio.Cross.Droid;
using AlnoVio.Cross.ViewModels;
using AlnoVio.Cross.Views;
using AlnoVio.Stubs;
using AlnoVio.Stubs.ApiServer;
using Android.App;
using Android.Content;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;
using Xamarin.Forms.Internals;
using Xunit;

namespace AlnoVio.Tests
{
    /// <summary>
    /// Tasks: the Tasks page's and a task page's view models as the pages get them from
    /// AndroidApp's container, against the server replacement on a free loopback port.
    /// </summary>
    public class TaskJobTests : IAsyncLifetime
    {
        WebApplication _server;
        ISettingsService _settings;

        public async Task InitializeAsync()
        {
            // Port 0 lets the system pick a free port, and a fresh store folder per test means
            // each Assert.Single on Stored sees only this test's posts.
            _server = await ApiServerHost.StartAsync("http://127.0.0.1:0", storeDir: Path.Combine(Path.GetTempPath(), "alnovio-task-store-" + Guid.NewGuid().ToString("N")));
            // The address actually bound is read back from Urls, since the requested one ends in
            // port 0.
            await TestApp.LaunchSignedIn(_server.Urls.First());
            _settings = App.Resolve<ISettingsService>();
        }

        public async Task DisposeAsync()
        {
            _settings.Remove(SettingsKeys.ApiBaseUrlOverride);
            await _server.DisposeAsync();
        }

        /// <summary>Presses the shutter once the view model has opened the camera.</summary>
        static async Task TakePhoto(Task adding)
        {
            // Polls every 20 ms until the view model has opened the camera; the IsCompleted check
            // ends the wait if adding finishes or fails without opening it.
            while (DeviceCamera.Pending == null && !adding.IsCompleted)
                await Task.Delay(20);
            DeviceCamera.TakePhoto();
            // Awaiting adding after the shutter lets any exception from adding the photo fail the
            // test.
            await adding;
        }

        static async Task<AlertArguments> Shown(string message)
        {
            // Up to 100 checks 50 ms apart, about 5 seconds; the delay runs after each check, so
            // the first check is immediate.
            for (var i = 0; i < 100; i++, await Task.Delay(50))
                if (AndroidHost.FormsDialogs.OfType<AlertArguments>().FirstOrDefault(a => a.Message == message) is AlertArguments alert)
                    return alert;
            throw new Xunit.Sdk.XunitException("No alert: " + message);
        }

        async Task<JArray> Stored(string kind)
        {
            using var http = new HttpClient();
            return JArray.Parse(await http.GetStringAsync(_server.Urls.First() + "/_store/" + kind));
        }

        [Fact]
        public async Task NewTaskAndAnAnswerToItReachTheServerWithTheirPhotos()
        {
            var tasks = (TaskSelectionViewModel)new TaskSelectionPage().BindingContext;
            var title = "Fix the fridge door " + Guid.NewGuid().ToString("N");

            await tasks.NewTaskCommand.ExecuteAsync(null);
            tasks.CustomText = title;
            tasks.CustomTaskDescription = "The seal is torn.";
            await TakePhoto(tasks.AddPhoto());
            await tasks.SubmitTask();

            // Each stored entry wraps the request under "body"; exactly one task post is expected.
            var posted = (JObject)Assert.Single(await Stored("tasks"))["body"];
            Assert.Equal(title, (string)posted["title"]);
            var photo = (string)Assert.Single((JArray)posted["images"])["path"];
            // The image path is looked for in the whole stored files list as text, so the photo
            // must have been uploaded as well as named.
            Assert.Contains(photo, (await Stored("files")).ToString());

            await tasks.Refresh(true);
            var created = Assert.Single(tasks.Tasks, t => t.Title == title);

            var answer = (TaskViewModel)new TaskPage(created).BindingContext;
            answer.CustomTaskDescription = "New seal fitted.";
            await TakePhoto(answer.AddPhoto());
            await answer.SubmitTask();

            var response = (JObject)Assert.Single(await Stored("task_responses"))["body"];
            Assert.Equal(created.Task.ExternalTaskId, (string)response["task_id"]);
            Assert.Equal("New seal fitted.", (string)response["body"]);
            Assert.Single((JArray)response["images"]);
            await tasks.Refresh(true);
            // Once answered, the task drops out of the refreshed list.
            Assert.DoesNotContain(tasks.Tasks, t => t.Title == title);
        }

        [Fact]
        public async Task NewTaskWithARefusedTokenSignsOutAndTakesDownTheLoadingOverlay()
        {
            var tasks = (TaskSelectionViewModel)new TaskSelectionPage().BindingContext;
            await tasks.NewTaskCommand.ExecuteAsync(null);
            tasks.CustomText = "Fix the fridge door";
            tasks.CustomTaskDescription = "The seal is torn.";
            await TakePhoto(tasks.AddPhoto());
            // The server restarted with another signing key: the stored token is no longer its own.
            await using var restarted = await ApiServerHost.StartAsync("http://127.0.0.1:0", signingKey: "another-signing-key-0123456789abcdef");
            _settings.AddOrUpdate(SettingsKeys.ApiBaseUrlOverride, restarted.Urls.First(), null);
            // While submitting, every alert shown is answered with true; the handler is detached
            // in finally so later tests see unanswered dialogs.
            void Answer(object dialog) => (dialog as AlertArguments)?.SetResult(true);
            AndroidHost.FormsDialogShown += Answer;
            try
            {
                await tasks.SubmitTask();
            }
            finally
            {
                AndroidHost.FormsDialogShown -= Answer;
            }

            Assert.False(_settings.IsTokensValid());
            // The loading overlay must be gone even though the submit ended in sign-out.
            Assert.Null(DeviceDialogs.Loading);
        }

        [Fact]
        public async Task NewTaskWithoutAPhotoIsNotSubmitted()
        {
            var tasks = (TaskSelectionViewModel)new TaskSelectionPage().BindingContext;

            await tasks.NewTaskCommand.ExecuteAsync(null);
            tasks.CustomText = "Fix the fridge door";
            tasks.CustomTaskDescription = "The seal is torn.";
            await tasks.SubmitTask();

            Assert.Empty(await Stored("tasks"));
            // The view model stays in new-task mode, keeping the entered text.
            Assert.True(tasks.IsNewTask);
            var alert = await Shown(AppResources.TaskNewInputsRequired);
            // The alert is answered on the main looper so the dialog's continuation runs there.
            AndroidHost.MainLooper.Invoke(() => alert.SetResult(true));
        }
    }
}
