// Server replacement (stand-in for the account server's time service): answers NTP requests on UDP with
// the current time, for the app's TimeServer setting (location "custom_ntp_server": 127.0.0.1).
using System.Net;
using System.Net.Sockets;

namespace AlnoVio.Stubs.ApiServer
{
    public sealed class NtpResponder : IDisposable
    {
        private static readonly DateTime NtpEpoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private readonly UdpClient _udp;

        private NtpResponder(UdpClient udp)
        {
            _udp = udp;
            _ = Task.Run(Loop);
        }

        /// <summary>Binds 127.0.0.1:port; when the port is unavailable it logs and gives null.</summary>
        public static NtpResponder TryStart(int port, Action<string> log)
        {
            try
            {
                var responder = new NtpResponder(new UdpClient(new IPEndPoint(IPAddress.Loopback, port)));
                log($"NTP answering on udp://127.0.0.1:{port}");
                return responder;
            }
            catch (SocketException ex)
            {
                log($"NTP not started: udp port {port} unavailable ({ex.Message})");
                return null;
            }
        }

        private async Task Loop()
        {
            while (true)
            {
                UdpReceiveResult req;
                try
                {
                    req = await _udp.ReceiveAsync();
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException)
                {
                    continue;
                }
                // Any packet of 48 bytes or more gets a server reply whatever mode it gives, while
                // an NTP server answers client-mode (3) requests and not server-mode replies.
                if (req.Buffer.Length < 48)
                    continue;
                var received = DateTime.UtcNow;
                var reply = new byte[48];
                var version = (req.Buffer[0] >> 3) & 0x07;
                reply[0] = (byte)((0 << 6) | ((version == 0 ? 4 : version) << 3) | 4); // LI 0, VN, mode 4 (server)
                reply[1] = 1;                                   // stratum 1
                reply[2] = req.Buffer[2];                       // poll
                reply[3] = unchecked((byte)-20);                // precision
                reply[12] = (byte)'L'; reply[13] = (byte)'O'; reply[14] = (byte)'C'; reply[15] = (byte)'L';
                Write(reply, 16, received);                     // reference timestamp
                Array.Copy(req.Buffer, 40, reply, 24, 8);       // originate = client's transmit timestamp
                Write(reply, 32, received);                     // receive timestamp
                Write(reply, 40, DateTime.UtcNow);              // transmit timestamp
                try
                {
                    await _udp.SendAsync(reply, reply.Length, req.RemoteEndPoint);
                }
                catch (SocketException)
                {
                }
            }
        }

        private static void Write(byte[] buf, int offset, DateTime utc)
        {
            var ticks = (utc - NtpEpoch).Ticks;
            var seconds = (ulong)(ticks / TimeSpan.TicksPerSecond);
            var fraction = (ulong)(ticks % TimeSpan.TicksPerSecond) * 0x100000000UL / TimeSpan.TicksPerSecond;
            for (var i = 0; i < 4; i++)
            {
                buf[offset + i] = (byte)(seconds >> (24 - 8 * i));
                buf[offset + 4 + i] = (byte)(fraction >> (24 - 8 * i));
            }
        }

        public void Dispose() => _udp.Dispose();
    }
}
