// Stand-in for the rda.SocketsForPCL package (Sockets.Plugin): UdpSocketReceiver over System.Net.Sockets.UdpClient.
// Datagrams arriving on the listening socket raise MessageReceived; SendToAsync sends from the same socket,
// so replies come back to it.
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Sockets.Plugin.Abstractions;

namespace Sockets.Plugin.Abstractions
{
    public class UdpSocketMessageReceivedEventArgs : EventArgs
    {
        public UdpSocketMessageReceivedEventArgs(string remoteAddress, string remotePort, byte[] byteData)
        {
            RemoteAddress = remoteAddress;
            RemotePort = remotePort;
            ByteData = byteData;
        }

        public string RemoteAddress { get; }
        public string RemotePort { get; }
        public byte[] ByteData { get; }
    }
}

namespace Sockets.Plugin
{
    public class UdpSocketReceiver
    {
        private UdpClient _client;

        public event EventHandler<UdpSocketMessageReceivedEventArgs> MessageReceived;

        /// <summary>Binds to the port (0: any free port) and starts receiving.</summary>
        public Task StartListeningAsync(int port = 0)
        {
            return Task.Run(() =>
            {
                var client = new UdpClient(new IPEndPoint(IPAddress.Any, port));
                _client = client;
                _ = ReceiveLoop(client);
            });
        }

        public Task StopListeningAsync()
        {
            _client?.Dispose();
            _client = null;
            return Task.CompletedTask;
        }

        public async Task SendToAsync(byte[] data, string address, int port)
        {
            await _client.SendAsync(data, data.Length, address, port).ConfigureAwait(false);
        }

        private async Task ReceiveLoop(UdpClient client)
        {
            while (true)
            {
                UdpReceiveResult result;
                try
                {
                    result = await client.ReceiveAsync().ConfigureAwait(false);
                }
                catch (Exception) when (!ReferenceEquals(_client, client))
                {
                    return; // stopped
                }
                catch (SocketException)
                {
                    continue; // e.g. ICMP port unreachable for an earlier send
                }
                MessageReceived?.Invoke(this, new UdpSocketMessageReceivedEventArgs(
                    result.RemoteEndPoint.Address.ToString(),
                    result.RemoteEndPoint.Port.ToString(CultureInfo.InvariantCulture),
                    result.Buffer));
            }
        }
    }
}
