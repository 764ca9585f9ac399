/*
 * Adds the Android-specific service registrations to the shared App's Autofac setup. The
 * constructor passes the launch identifiers straight to the base App and logs them.
 * ConfigureDependencies lets the base register its services first, then maps each platform
 * interface to its Android class as a single shared instance.
 */
using Autofac;
using AlnoVio.Cross;
using AlnoVio.Cross.Droid.Services;

using AlnoVio.Cross.Droid.Controls;
using AlnoVio.Core;
using AlnoVio.Core.Services;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Cross.Droid.BackgroundTasks;
using AlnoVio.Logging;

public class AndroidApp : App
{
	/// <summary>
	/// The optional ids default to zero. MainActivity passes zero when the launching intent carries
	/// no such extra.
	/// </summary>
	public AndroidApp(int identifier, int checklistId = 0, int timedLogId = 0, int messageId = 0)
		: base(identifier, checklistId, timedLogId, messageId)
	{
		Logger.Info(string.Format("AndroidApp() called - checklistId={0} - timedLogId={1} - messageId={2}", checklistId, timedLogId, messageId));
	}

	protected override void ConfigureDependencies(ContainerBuilder builder)
	{
		// Runs the base registrations first. With Autofac the last registration of a service wins
		// by default, so if the base also registers any of these interfaces, the Android classes
		// below replace it.
		base.ConfigureDependencies(builder);

		// Every mapping below uses SingleInstance, so each resolve of an interface returns the
		// same object for the life of the container.
		builder.RegisterType<AndroidBluetoothService>().As<IBluetoothService>().SingleInstance();
		builder.RegisterType<DeviceInfoService>().As<IDeviceInfoService>().SingleInstance();
		builder.RegisterType<FileSystemService>().As<IFileSystemService>().SingleInstance();
		builder.RegisterType<ImageService>().As<IImageService>().SingleInstance();
		builder.RegisterType<LocalizationService>().As<ILocalizationService>().SingleInstance();
		builder.RegisterType<NotificationService>().As<INotificationService>().SingleInstance();
		builder.RegisterType<BackgroundService>().As<IBackgroundService>().SingleInstance();
		builder.RegisterType<ColorPicker>().As<IColorPicker>().SingleInstance();
		builder.RegisterType<LegacyDataService>().As<ILegacyDataService>().SingleInstance();
		builder.RegisterType<AndroidSystemTimeService>().As<ISystemTimeService>().SingleInstance();
		builder.RegisterType<SyncService>().As<ISyncService>().SingleInstance();
		builder.RegisterType<PushNotificationRegistrationService>().As<IPushNotificationRegistrationService>().SingleInstance();
		builder.RegisterType<PushNotificationMessageService>().As<IPushNotificationMessagingService>().SingleInstance();
		builder.RegisterType<CustomerTaskResponseService>().As<ICustomerTaskResponseService>().SingleInstance();
	}
}
