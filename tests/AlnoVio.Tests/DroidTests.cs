/*
 * Checks the Android head's wiring. LaunchApp starts the app and confirms that Application.Current
 * is AndroidApp, and the tests then resolve services from the static App container. One test
 * resolves a fixed list of interfaces plus every interface the container registers. The other
 * schedules a checklist alarm and fires it to follow it into a posted notification.
 */
using System;
using System.IO;
using System.Linq;
using AlnoVio.Core;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Data;
using AlnoVio.Core.Helpers;
using AlnoVio.Core.Models;
using AlnoVio.Core.Services;
using AlnoVio.Cross;
using AlnoVio.Cross.Droid;
using AlnoVio.Cross.Droid.Alarm;
using Android.App;
using Android.Content;
using Autofac;
using Autofac.Core;
using Xunit;

namespace AlnoVio.Tests
{
    /// <summary>
    /// The Android head as the device starts it: MainActivity launched through the stand-in, which
    /// builds AndroidApp and its container.
    /// </summary>
    public class DroidTests
    {

        /// <summary>
        /// Both tests call this first so that App.Container is the one the Android head builds.
        /// </summary>
        static void LaunchApp()
        {
            TestApp.Launch();
            Assert.IsType<AndroidApp>(Xamarin.Forms.Application.Current);
        }

        /// <summary>The services 002 and 003 resolve from App's container.</summary>
        static readonly Type[] ResolvedByApp =
        {
            typeof(IDialogService), typeof(IMaintenanceService), typeof(ITimeService), typeof(INotificationService),
            typeof(IDeviceInfoService), typeof(ISettingsService), typeof(IApiDataService), typeof(ISyncService),
            typeof(ILocalizationService), typeof(IChecklistService), typeof(ICustomerTaskResponseService),
            typeof(ISystemTimeService), typeof(ICustomerInfoService), typeof(IFileSystemService), typeof(IBluetoothService),
            typeof(IMessageService), typeof(IImageService), typeof(ITimedLogService), typeof(IRensaZaDatabase),
            typeof(IPushNotificationRegistrationService), typeof(IBackgroundService), typeof(IAuthenticationService),
            typeof(IPushNotificationMessagingService), typeof(IAssessmentService), typeof(IMigrationManager),
            typeof(ILegacyDataService),
        };

        [Fact]
        public void AndroidAppContainerResolvesEveryServiceAppResolves()
        {
            LaunchApp();

            // Gathers every interface registered as a typed service. Keyed or named registrations
            // are not TypedService and are skipped.
            var registered = App.Container.ComponentRegistry.Registrations
                .SelectMany(r => r.Services).OfType<TypedService>()
                .Select(s => s.ServiceType).Where(t => t.IsInterface);

            // Union drops duplicates, so each interface is resolved once. A registration that
            // cannot be built throws here.
            foreach (var service in ResolvedByApp.Union(registered))
                Assert.NotNull(App.Container.Resolve(service));
        }

        [Fact]
        public void ScheduledChecklistAlarmReachesAlarmReceiverWithItsId()
        {
            LaunchApp();
            // The id is chosen so that this alarm can be picked out by its list_id extra among any
            // others.
            var checklist = new Checklist { Id = 4242, Name = "Walk-in cooler" };

            App.Resolve<INotificationService>().Schedule(checklist, TimeHelper.Now.AddHours(1));

            // Assert.Single fails if scheduling left no alarm or more than one alarm for this
            // list.
            var alarm = Assert.Single(AndroidHost.AlarmManager.Alarms, a => a.Operation.Intent.GetIntExtra("list_id", 0) == checklist.Id);
            Assert.Equal(typeof(AlarmBroadcastReceiver), alarm.Operation.Intent.ComponentType);

            // The notification is checked straight after Send, with no waiting.
            alarm.Operation.Send();

            var posted = AndroidHost.NotificationManager.Notifications.Values;
            Assert.Contains(posted, n => n.Actions.Any(a => a.ActionIntent?.Intent.GetIntExtra("list_id", 0) == checklist.Id));
        }
    }
}
