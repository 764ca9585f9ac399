using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using AlnoVio.Core;
using AlnoVio.Core.Data;
using AlnoVio.Core.Models;
using AlnoVio.Core.Services;
using Plugin.BluetoothLE;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;

namespace AlnoVio.Tests
{
    public class ProbeTests
    {

        [Fact]
        public async Task ReadingTypedAtTheThermaPenBlueReachesTheAppThroughTheSelectedProbe()
        {
            Temperature.PreferredUnit = TemperatureUnit.Celsius;
            SimulatedThermaPenBlue thermometer = SimulatedProbes.AddThermaPenBlue("Thermapen Blue " + Guid.NewGuid().ToString("N").Substring(0, 6), 63.2);
            BluetoothService service = new BluetoothService(new SettingsService(), SqliteLoggingDatabase.SharedInstance);
            TaskCompletionSource<Temperature> reading = new TaskCompletionSource<Temperature>(TaskCreationOptions.RunContinuationsAsynchronously);
            service.OnProbeTemperatureChanged += (sender, args) => reading.TrySetResult(args.Parameter);

            KnownProbe known = new KnownProbe(thermometer.Peripheral.Uuid, thermometer.Peripheral.Name, string.Empty, true);
            service.Activate(known);
            await service.SetSelectedProbe(known);
            service.SelectedProbe.Connect();

            Assert.Same(reading.Task, await Task.WhenAny(reading.Task, Task.Delay(TimeSpan.FromSeconds(10))));
            Assert.Equal(63.2, (await reading.Task).Celsius.Degrees, 3);
            Assert.Equal(ProbeState.Connected, service.SelectedProbe.Status);
            thermometer.Dispose();
        }

    }
}
