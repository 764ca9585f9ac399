/*
 * Keeps an offset between the device clock and an NTP server so NetworkTime can return corrected
 * time. The constructor reads the server from settings and calls Start, which listens on a UDP
 * socket and, once listening succeeds, starts a timer calling RequestNetworkTime every five
 * minutes; that method sends at most one 48-byte request per hour. Replies reach
 * SocketReceiver_MessageReceived, which decodes the server's transmit timestamp, compares it with
 * the device clock, shrinks the difference by the round trip and stores it. A failed start or send
 * sets Disabled, making NetworkTime plain TimeHelper.Now.
 */
using System;
using Sockets.Plugin;
using System.Threading;
using NodaTime;
using System.Diagnostics;
using System.Threading.Tasks;
using Sockets.Plugin.Abstractions;
using AlnoVio.Core.Helpers;
using AlnoVio.Logging;
using Xamarin.Forms;
using Xamarin.Essentials;

namespace AlnoVio.Core.Services
{
    public class TimeService : ITimeService
    {
        private readonly ISystemTimeService _systemTimeService;
        private readonly ISettingsService _settingsService;
        /// <summary>
        /// Milliseconds that NetworkTime adds to TimeHelper.Now; positive when the server is ahead.
        /// It stays zero until the first accepted reply and is left unchanged when a reply is
        /// rejected.
        /// </summary>
        private long _networkTimeDeltaInMs;
        /// <summary>
        /// Becomes true only in the listen continuation, after the asynchronous bind, so Start's
        /// guard and Refresh see false while listening is still starting.
        /// </summary>
        private bool _isStarted;
        private string _NtpServer;
        
        /// <summary>
        /// 300000 ms = 5 minutes. RequestNetworkTime skips any tick within 3600 s of the last
        /// successful send, so most ticks do nothing.
        /// </summary>
        private const int RequestInterval = 300000;
        private const int AcceptableVariance = 60000;
        private UdpSocketReceiver Socket;
        private IDisposable RequestTimer;
        /// <summary>
        /// Reset and started just before each send and stopped when a reply arrives, so
        /// ElapsedMilliseconds approximates the round trip.
        /// </summary>
        private Stopwatch StopWatch;

        public bool Disabled { get; set; } = false;

        /// <summary>
        /// Before any reply the offset is still zero. Example: a delta of 1850 ms gives
        /// TimeHelper.Now plus 1.85 s.
        /// </summary>
        public DateTime NetworkTime => Disabled ? TimeHelper.Now : TimeHelper.Now.AddMilliseconds(_networkTimeDeltaInMs);

        public DateTime? LastRequestTime { get; private set; }

        /// <summary>
        /// Counts down accepted replies: starting at 2, the first two replies only log and
        /// decrement, and the third and later ones call PrintBatteryLife.
        /// </summary>
        private int delay = 2;  // ticks delay before printing battery info
        
        public TimeService(ISystemTimeService systemTimeService, ISettingsService settingsService)
        {
            _systemTimeService = systemTimeService;
            _settingsService = settingsService;
            _NtpServer = _settingsService.TimeServer;
            StopWatch = new Stopwatch();
            Socket = new UdpSocketReceiver();
            delay = 2;
            Start();
        }

        /// <summary>
        /// Starts the time service.
        /// </summary>
        public void Start()
        {
            Logger.Info("Starting time service...");
            if (_isStarted)
            {
                return;
            }

            if (Socket != null)
            {
                Logger.Info("UdpSocket is Available...");
            }
            else
            {
                Logger.Warn("=====>  UdpSocket Not Found! Attempting to load a new socket... <=====");
                Socket = new UdpSocketReceiver();
            }

            // Stop removes this handler, so pairing each Stop with a Start keeps a single
            // subscription.
            Socket.MessageReceived += SocketReceiver_MessageReceived;

            try
            {
                // Port 0 lets the operating system pick a free local port. Listen failures surface
                // in the continuation; the catch below only sees exceptions thrown before the task
                // is returned.
                Socket?.StartListeningAsync(0).ContinueWith(t =>
                {
                    if (t.Status != TaskStatus.RanToCompletion || t.Exception != null)
                    {
                        var m = "* TIME SERVICE COULD NOT BE STARTED"; 
                        if (t.Exception != null) { m += "\n" + t.Exception.Message; }
                        Logger.Info(m);

                        Disabled = true;
                        _isStarted = false;
                        return;
                    }
                    else
                    {
                        Logger.Info($"TIME SERVICE STARTED: {_NtpServer}");
                        // Due time 0 sends the first request at once; later ticks come every
                        // RequestInterval on thread-pool threads.
                        RequestTimer = new Timer(RequestNetworkTime, null, 0, RequestInterval);
                        _isStarted = true;
                        Disabled = false;
                    }
                });
            }
            catch (Exception e)
            {
                Logger.Error("Error in TimeService::Start():  " + e.Message);
            }
        }

        /// <summary>
        /// Stops the time service.
        /// </summary>
        public void Stop()
        {
            Logger.Info("Stopping time service...");

            if (RequestTimer != null)
            {
                RequestTimer.Dispose();
                RequestTimer = null;
            }

            if (Socket != null)
            {
                Socket.MessageReceived -= SocketReceiver_MessageReceived;
                Socket.StopListeningAsync()
                    .ContinueWith(t => { });
            }

            // Disabled is not touched, so after Stop alone NetworkTime still applies the stored
            // offset.
            _isStarted = false;
        }

        /// <summary>
        /// Refreshes the time service.
        /// </summary>
        public void Refresh()
        {
            if (Disabled || !_isStarted)
            {
                Logger.Info("Unable to refresh time service because it is either disabled or not yet started.");
                return;
            }

            _NtpServer = _settingsService.TimeServer;
            Logger.Info("Refreshing time service... " + _NtpServer);

            // This still passes through the hourly throttle, so within an hour of the last
            // successful send it sends nothing and the new server is first used at a later tick.
            RequestNetworkTime(null);  
        }

        /// <summary>
        /// Requests the network time.
        /// </summary>
        /// <param name="o">O.</param>
        private void RequestNetworkTime(object o)
        {
            // Example: a tick 20 minutes after the last send gives 1200 s < 3600 and returns.
            // Failed sends never set LastRequestTime, so they do not count.
            if (LastRequestTime != null && (TimeHelper.Now - LastRequestTime.Value).TotalSeconds < 3600)
            {
                return;
            }
            
            var ntpData = new byte[48];
            ntpData[0] = 0x1B; //LeapIndicator = 0 (no warning), VersionNum = 3, Mode = 3 (Client Mode)

            StopWatch?.Reset();
            StopWatch?.Start();
            try
            {

                Socket?.SendToAsync(ntpData, _NtpServer, 123)
                    .ContinueWith(t =>
                    {
                        // A faulted or canceled send disables the service and calls Stop, ending
                        // the timer; it stays off until Start runs again.
                        if (t.Status != TaskStatus.RanToCompletion)
                        {
                            var m = "* TIME SERVICE REQUEST FAILED";
                            m += "  - The host could not be reached.  UDP may be blocked on the local network.  Stopping service..."; 
                            if (t.Exception != null) { m += "\n" + t.Exception.Message; }
                            Logger.Error(m);
                            Disabled = true;
                            Stop();
                        }
                        else
                        {
                            LastRequestTime = TimeHelper.Now;
                            Logger.Info(string.Format("Sent network time request to {0} at {1}", _NtpServer, LastRequestTime));
                        }
                    });
            }
            catch (Exception e)
            {
                Logger.Error("Error in TimeService::RequestNetworkTime():  " + e.Message);
            }
        }

        private void SocketReceiver_MessageReceived(object sender, UdpSocketMessageReceivedEventArgs e)
        {
            // Stopped first so the elapsed time covers send to receipt, not the decoding below.
            StopWatch?.Stop();

            // get data
            byte[] ntpData = e?.ByteData;  // 48 bytes
            if (ntpData == null || ntpData.Length == 0)
            {
                Logger.Info("ntp data origin => " + e?.RemoteAddress.ToString() + ":" + e?.RemotePort.ToString());
                Logger.Warn("WARNING: Time server response received with no data.");
                return;
            }

            // The transmit timestamp read below occupies bytes 40–47, so fewer than 48 bytes
            // cannot contain it; returning here keeps the previous offset.
            if (ntpData.Length < 48)
            {
                Logger.Info("ntp data origin => " + e?.RemoteAddress.ToString() + ":" + e?.RemotePort.ToString());
                Logger.Warn($"WARNING: Time server response too short ({ntpData.Length} bytes).");
                return;
            }

            // get server transmit time
            const byte serverReplyTime = 40;

            // Bytes 40–43 hold whole seconds since the epoch used in the Instant below, and bytes
            // 44–47 the fraction in units of 1/2^32 s. BitConverter reads host byte order, hence
            // the swap.
            ulong intPart = BitConverter.ToUInt32(ntpData, serverReplyTime);
            ulong fractPart = BitConverter.ToUInt32(ntpData, serverReplyTime + 4);

            //Convert Big-Endian to Little-Endian
            intPart = SwapEndianness(intPart);
            fractPart = SwapEndianness(fractPart);

            // Example: intPart 3 and fractPart 0x80000000 give 3000 + (0x80000000 × 1000) /
            // 0x100000000 = 3000 + 500 = 3500 ms. Multiplying before dividing keeps precision, and
            // the ulong product cannot overflow for 32-bit inputs.
            var milliseconds = (intPart * 1000ul) + ((fractPart * 1000ul) / 0x100000000ul);

            // **UTC** time
            var networkDateTime = NodaTime.Instant.FromUtc(1900, 1, 1, 0, 0, 0)
                            .Plus(Duration.FromMilliseconds((long)milliseconds)).InUtc();
            var deviceDateTime = NodaTime.SystemClock.Instance.GetCurrentInstant().InUtc();

            // if network date is more than 5 years behind device date.
            if (deviceDateTime.Year - networkDateTime.Year > 5)
            {
                // Only year numbers are compared, and only a server behind the device is rejected:
                // a difference of 6 returns here, 5 passes, and any later server time passes.
                // Rejection also skips the battery countdown.
                Logger.Info("Network date appears to be incorrect - " + networkDateTime.ToString() + " - Not updating NetworkOffset property.");
                return;
            }

            // Network minus device in milliseconds; both are UTC, so their LocalDateTime values
            // compare directly.
            var intervalInMs = Period.Between(deviceDateTime.LocalDateTime, networkDateTime.LocalDateTime, PeriodUnits.Milliseconds).Milliseconds;

            // The round trip reduces the offset's magnitude. Example: a server 2000 ms ahead with
            // 150 ms elapsed gives 1850; one 2000 ms behind gives −1850. An offset of exactly 0
            // takes the else branch and becomes +150.
            if (intervalInMs > 0)
            {
                intervalInMs -= StopWatch.ElapsedMilliseconds;
            }
            else
            {
                intervalInMs += StopWatch.ElapsedMilliseconds;
            }

            _networkTimeDeltaInMs = intervalInMs;
            
            var timeSpan = TimeSpan.FromMilliseconds(_networkTimeDeltaInMs);

            // Duration() takes the absolute value, so a server 6 minutes behind (−360000 ms) also
            // exceeds the limit and calls Reset(true); otherwise every accepted reply calls
            // Reset(false).
            if (timeSpan.Duration().TotalMinutes > 5)
            {
                var m = "** TIME SERVER RESPONSE **\n" +
                    $"  - Network time: {networkDateTime.ToString()}" +
                    $"  - Local time  : {deviceDateTime.ToString()}" +
                    $"  - Delta(s)    : {TimeSpan.FromMilliseconds(_networkTimeDeltaInMs).TotalSeconds}";
                    Logger.Info(m);

                _systemTimeService.Reset(true);
            }
            else
            {
                _systemTimeService.Reset(false);
            }

            if (delay < 1)
            {
                PrintBatteryLife();
            }
            else
            {
                Logger.Info($"Battery Info Not Yet Available... Delays: {delay}");
                delay--;
            }

        }

        /// <summary>
        /// Busy worker threads are maximum minus available; completion-port counts are read but not
        /// used. Example: 32767 maximum and 32760 available gives 7.
        /// </summary>
        public static int GetThreadPoolThreadsInUse()
        {
            int maxWorkerThreads;
            int maxCompletionPortThreads;
            ThreadPool.GetMaxThreads(out maxWorkerThreads, out maxCompletionPortThreads);

            int freeWorkerThreads;
            int freeCompletionPortThreads;
            ThreadPool.GetAvailableThreads(out freeWorkerThreads, out freeCompletionPortThreads);

            return maxWorkerThreads - freeWorkerThreads;
        }

        public void PrintTimeDelta()
        {
            var deviceTimeUtc = NodaTime.SystemClock.Instance.GetCurrentInstant().ToDateTimeUtc();
            var networkTimeUtc = this.NetworkTime.ToUniversalTime();

            var intervalInMs = Period.Between(NodaTime.Extensions.DateTimeExtensions.ToLocalDateTime(deviceTimeUtc),
                  NodaTime.Extensions.DateTimeExtensions.ToLocalDateTime(networkTimeUtc), PeriodUnits.Milliseconds).Milliseconds;
            // prepare output string
            var m = "** Last Known Time Delta (UTC)**" +
                    $"  - Network time (UTC): {networkTimeUtc.ToString()}" +
                    $"  - Device time (UTC) : {deviceTimeUtc.ToString()}" +
                    $"  - Delta(s)    : {TimeSpan.FromMilliseconds(intervalInMs).TotalSeconds}";

            int threads = GetThreadPoolThreadsInUse();

            Logger.Info($"Active Threads: {threads}");
            Logger.Info(m);
        }



        public void PrintBatteryLife()
        {

            if (Device.RuntimePlatform != Device.iOS)
            {
                try
                {
                    double batteryPercentage = Battery.ChargeLevel * 100;
                    BatteryState batteryState = Battery.State;
                    BatteryPowerSource powerSource = Battery.PowerSource;

                    string batteryInfo = $"[Battery Info] Time: {System.DateTime.Now.ToString()} Device battery level: {batteryPercentage}% ({batteryState}) Power source: {powerSource}";

                    if (!String.IsNullOrEmpty(batteryInfo))
                    {
                        Logger.Info(batteryInfo);
                        int threads = GetThreadPoolThreadsInUse();
                        Logger.Info($"Active Threads: {threads}");
                    }
                    else
                    {
                        Logger.Info("No Battery Status Known");
                    }
                }
                catch (Exception e)
                {
                    Logger.Warn($"Something went wrong while checking battery status: {e}");
                }
            }
        }

        /// <summary>
        /// Reverses the four low bytes of x and ignores higher bits: 0x11223344 becomes 0x44332211.
        /// The swap happens regardless of host byte order.
        /// </summary>
        private static uint SwapEndianness(ulong x)
        {
            return (uint)(((x & 0x000000ff) << 24) + ((x & 0x0000ff00) << 8) + ((x & 0x00ff0000) >> 8) + ((x & 0xff000000) >> 24));
        }
    }
}
