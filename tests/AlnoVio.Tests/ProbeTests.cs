using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using AlnoVio.Core;
using AlnoVio.Core.Models;
using AlnoVio.Core.Services;
using AlnoVio.Cross;
using AlnoVio.Cross.Controls;
using AlnoVio.Cross.Droid;
using AlnoVio.Cross.ViewModels;
using AlnoVio.Stubs;
using Android.App;
using Android.Content;
using Plugin.BluetoothLE;
using Xunit;

namespace AlnoVio.Tests
{
    /// <summary>
    /// Bluetooth probes as the app wires them: AndroidApp's container (AndroidBluetoothService), the simulated
    /// thermometers the device program puts near the tablet, and the view models and controls that use them.
    /// </summary>
    public class ProbeTests
    {
        /// <summary>
        /// How long Within lets an awaited result take before the test fails.
        /// </summary>
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        /// <summary>Launches the app and leaves no probe activated, as other tests may have.</summary>
        static IBluetoothService Launch()
        {
            TestApp.Launch();
            var bluetooth = App.Resolve<IBluetoothService>();
            // Wait blocks until the selection is cleared, so the loop below starts from a state
            // with no selected probe.
            bluetooth.SetSelectedProbe(null).Wait();
            // ToList walks a snapshot, which Deactivate's changes to the activated probes cannot
            // disturb.
            foreach (var probe in bluetooth.ActivatedProbes.ToList())
                bluetooth.Deactivate(probe);
            return bluetooth;
        }

        /// <summary>
        /// The model name stays first and six hex digits of a new Guid follow, e.g. "BlueTherm
        /// 3f9a1c", so model matching still applies while each test's probe is told apart by name.
        /// </summary>
        static string NewName(string model) => model + " " + Guid.NewGuid().ToString("N").Substring(0, 6);

        static async Task<T> Within<T>(TaskCompletionSource<T> source)
        {
            // WhenAny returns the first task to finish; if the delay wins, Assert.Same fails. The
            // second await then yields the result or rethrows the source's exception.
            Assert.Same(source.Task, await Task.WhenAny(source.Task, Task.Delay(Wait)));
            return await source.Task;
        }

        /// <summary>
        /// Records what the reading commits; TrySetResult keeps the first commit and ignores later
        /// ones.
        /// </summary>
        class Entry : ITemperatureViewDelegate
        {
            public readonly TaskCompletionSource<Temperature> Committed = new TaskCompletionSource<Temperature>(TaskCreationOptions.RunContinuationsAsynchronously);
            public Temperature Minimum => null;
            public Temperature Maximum => null;
            public void Commit(Temperature temperature) => Committed.TrySetResult(temperature);
        }

        /// <summary>A serial link's input that gives at most five bytes a read.</summary>
        class Trickle : System.IO.Stream
        {
            readonly System.IO.Stream link;
            /// <summary>
            /// pending is the packet being handed out and at the offset into it; the empty start
            /// makes the first Read fetch a packet.
            /// </summary>
            byte[] pending = new byte[0];
            int at;

            public Trickle(System.IO.Stream link) => this.link = link;

            public override int Read(byte[] buffer, int offset, int count)
            {
                if (at == pending.Length)
                {
                    pending = new byte[128];
                    // The link gives one packet per read, and the range trims the buffer to the
                    // bytes it gave; a 0-byte read leaves pending empty and this Read returns 0.
                    pending = pending[..link.Read(pending, 0, pending.Length)];
                    at = 0;
                }
                // Never more than five bytes, nor more than the packet has left: a 128-byte reply
                // takes 25 reads of 5 bytes and one of 3.
                var length = Math.Min(Math.Min(count, 5), pending.Length - at);
                Array.Copy(pending, at, buffer, offset, length);
                at += length;
                return length;
            }

            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override long Seek(long offset, System.IO.SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        }

        [Fact]
        public void TheAppsStartTakesTheTemperatureUnitFromTheTabletsRegion()
        {
            // The default locale is process-wide, so it is saved and put back in finally for the
            // other tests.
            var system = Java.Util.Locale.Default;
            try
            {
                foreach (var (country, unit) in new[] { ("GB", TemperatureUnit.Celsius), ("US", TemperatureUnit.Fahrenheit) })
                {
                    Java.Util.Locale.Default = new Java.Util.Locale("en", country);
                    // Relaunching after each locale change is what makes the app re-derive the
                    // preferred unit.
                    TestApp.Launch();
                    Assert.Equal(unit, Temperature.PreferredUnit);
                }
            }
            finally
            {
                Java.Util.Locale.Default = system;
            }
        }

        [Fact]
        public async Task ThermaPenBlueReadingIsShownInTheLocaleUnitAndItsButtonCommitsIt()
        {
            var bluetooth = Launch();
            // en-US makes the reading display Fahrenheit, which the expected string below is built
            // in.
            App.Resolve<ILocalizationService>().SetLocaleForTemperature(new CultureInfo("en-US"));
            using var thermometer = SimulatedProbes.AddThermaPenBlue(NewName("Thermapen Blue"), 63.2);
            bluetooth.Activate(new KnownProbe(thermometer.Peripheral.Uuid, thermometer.Peripheral.Name, string.Empty, true));

            var timedLog = App.Resolve<TimedLogStartViewModel>();
            var reading = new ProbeReading { ProbeSelectionDelegate = timedLog };
            var entry = new Entry();
            reading.Connect(entry);
            try
            {
                var shown = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                // Only a DisplayValue change with a non-null Value counts, so display changes
                // before the first reading are ignored.
                reading.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(ProbeReading.DisplayValue) && reading.Value != null) shown.TrySetResult(reading.DisplayValue); };

                // The only activated probe is selected and connected by the screen that needs it.
                await timedLog.RefreshProbes();

                // The expected text goes through the same Temperature conversion and formatting:
                // 63.2 °C is 63.2 × 9/5 + 32 = 145.76 °F.
                Assert.Equal(new Temperature(63.2, TemperatureUnit.Celsius).As(TemperatureUnit.Fahrenheit).ToString(), await Within(shown));
                Assert.Equal(ProbeState.Connected, bluetooth.SelectedProbe.Status);

                thermometer.SetTemperature(5.0);
                thermometer.PressButton();
                // 5 °C is 5 × 9/5 + 32 = 41 °F; precision 1 compares both values rounded to one
                // decimal place.
                Assert.Equal(41.0, (await Within(entry.Committed)).As(TemperatureUnit.Fahrenheit).Degrees, 1);
            }
            finally
            {
                // Done in finally so a failed assertion still detaches the reading from the entry
                // and disposes the view model.
                reading.Disconnect();
                timedLog.Dispose();
            }
        }

        [Fact]
        public async Task ProbeSettingsScanOffersOnlyKnownModelsAndActivatesWithAliasUntilDeactivated()
        {
            var bluetooth = Launch();
            var settings = App.Resolve<ProbeSettingsViewModel>();
            App.Resolve<ISettingsService>().AddOrUpdate("UseProbeColors", false);
            settings.Refresh();
            // The page hears only what a scan reports while it is open, and a search starts none while one runs
            // (each launch of the app in this process started its own 30 s scan).
            bluetooth.StopScanning();
            // Polls every 100 ms for up to 35 s, longer than the 30 s scan each launch starts,
            // until the adapter stops scanning.
            for (var waited = 0; CrossBleAdapter.Current.IsScanning && waited < 35000; waited += 100)
                await Task.Delay(100);
            using var known = SimulatedProbes.AddThermaPenBlue(NewName("Thermapen Blue"), 20);
            // Same simulated model as the known probe, but a name that is not a known model, so
            // the page must leave it out.
            using var unknown = SimulatedProbes.AddThermaPenBlue(NewName("Pen"), 20);

            settings.Search();
            settings.Stop();
            Assert.Contains(known.Peripheral.Uuid, settings.Probes.Keys);
            Assert.DoesNotContain(unknown.Peripheral.Uuid, settings.Probes.Keys);

            settings.SelectedProbe = settings.Probes[known.Peripheral.Uuid];
            // Not awaited yet: activation waits on the alias prompt, which this test answers once
            // the dialog has had 200 ms to open.
            var activating = settings.ActivateCommand.ExecuteAsync(null);
            await Task.Delay(200);
            // Answer returns false when no dialog is open, so this also checks that the prompt
            // appeared.
            Assert.True(DeviceDialogs.Answer(AlnoVio.Core.Resources.AppResources.OkButtonLabel, " Walk-in pen "));
            await activating;

            var active = Assert.Single(bluetooth.ActivatedProbes, p => p.Id == known.Peripheral.Uuid);
            // The alias was typed with surrounding spaces, and " Walk-in pen " is stored as
            // "Walk-in pen".
            Assert.Equal("Walk-in pen", active.Alias);
            Assert.Contains(settings.ProbesList, g => g.Title == AlnoVio.Core.Resources.AppResources.Active && g.Any(p => p.Id == active.Id));

            settings.SelectedProbe = settings.Probes[active.Id];
            await settings.DeactivateCommand.ExecuteAsync(null);
            Assert.False(bluetooth.IsActivated(active.Id));
        }

        [Fact]
        public async Task PairedBlueThermIsActivatedAndItsSocketReadingIsDecoded()
        {
            var bluetooth = Launch();
            // Set explicitly so the decoded reading is compared in Celsius whatever the earlier
            // tests left.
            Temperature.PreferredUnit = TemperatureUnit.Celsius;
            var name = NewName("BlueTherm");
            // The simulated probe replies with 72.5 °C and a battery byte of 55.
            var thermometer = new SimulatedBlueTherm(name, "00:1A:7D:DA:71:13", 72.5, batteryLevel: 55);
            // Its link hands out a few bytes a read, as an RFCOMM stream may: each reply comes in pieces.
            AndroidHost.BluetoothManager.Adapter.Bond(new Android.Bluetooth.BluetoothDevice(thermometer.Address, name)
            {
                Connector = d => { var (input, output) = thermometer.Open(); return (new Trickle(input), output); }
            });
            var temperature = new TaskCompletionSource<Temperature>(TaskCreationOptions.RunContinuationsAsynchronously);
            var pressed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Filtered by name because probes from other tests may still raise these events.
            bluetooth.OnProbeTemperatureChanged += (s, e) => { if (e.Device.Name == name) temperature.TrySetResult(e.Parameter); };
            bluetooth.OnProbeButtonPressed += (s, e) => { if (e.Device.Name == name) pressed.TrySetResult(true); };

            // A search adds the probes paired in the OS settings as activated, classic ones.
            bluetooth.StartScanning(100);
            // Assert.Single fails if the bonded device was added twice or not at all.
            var known = Assert.Single(bluetooth.ActivatedProbes, p => p.Name == name);
            Assert.False(known.IsLe);

            var timedLog = App.Resolve<TimedLogStartViewModel>();
            try
            {
                // Picked on a screen that needs a probe, it connects over its RFCOMM socket.
                await timedLog.SetSelectedProbe(known);

                // 72.5 is exact as a float, so it survives the 4-byte encoding unchanged.
                Assert.Equal(72.5, (await Within(temperature)).Celsius.Degrees, 3);
                thermometer.PressButton();
                Assert.True(await Within(pressed));
                // 55 comes from the reply's battery byte, decoded while the reading was handled.
                Assert.Equal(55.0, bluetooth.SelectedProbe.BatteryLevel.Value);
            }
            finally
            {
                timedLog.Dispose();
                // Closing the simulated link ends any read the app has blocked on it with an
                // IOException.
                thermometer.Close();
            }
        }
    }
}
