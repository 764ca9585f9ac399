// Device stand-in for a classic (RFCOMM) Bluetooth thermometer of the BlueTherm kind, for the device program
// and tests: Open gives the two ends of its serial link (what Android's BluetoothSocket streams carry). It
// answers each 128-byte request the way the project's configuration reads it
// (AlnoVio.Core.Configurations.Bluetooth.BlueTherm: byte 0 the command, bytes 1-2 the fields carried, bytes
// 3-6 sensor 1 in Celsius as a little-endian float, byte 7 the battery in percent, bytes 8-15 the firmware
// version), and sends a ButtonPressed packet when its button is pressed.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;

namespace AlnoVio.Stubs
{
    public sealed class SimulatedBlueTherm
    {
        const int PacketLength = 128;
        const byte GetInformation = 0x01;
        const byte ButtonPressed = 0x03;
        const int Sensor1Temperature = 0x0002;
        const int BatteryCondition = 0x000A;
        const int FirmwareVersion = 0x000E;

        readonly object gate = new object();
        PacketStream toApp;

        public SimulatedBlueTherm(string name, string address, double temperatureCelsius, int batteryLevel = 100)
        {
            Name = name;
            Address = address;
            TemperatureCelsius = temperatureCelsius;
            BatteryLevel = batteryLevel;
        }

        public string Name { get; }

        public string Address { get; }

        public double TemperatureCelsius { get; set; }

        public int BatteryLevel { get; set; }

        public string Firmware { get; set; } = "1.0";

        /// <summary>Opens the serial link (a new connection replaces the old one).</summary>
        public (Stream Input, Stream Output) Open()
        {
            lock (gate)
            {
                toApp?.Dispose();
                toApp = new PacketStream(null);
                return (toApp, new PacketStream(Receive));
            }
        }

        public void PressButton()
        {
            var packet = new byte[PacketLength];
            packet[0] = ButtonPressed;
            Send(packet);
        }

        /// <summary>The probe switches off: the link drops.</summary>
        public void Close()
        {
            lock (gate)
            {
                toApp?.Dispose();
                toApp = null;
            }
        }

        void Receive(byte[] request)
        {
            if (request.Length == 0 || request[0] != GetInformation)
                return;
            var carried = request.Length > 2 ? (ushort)(request[1] | (request[2] << 8)) : (ushort)0;
            var reply = new byte[PacketLength];
            reply[0] = GetInformation;
            reply[1] = (byte)(carried & 0xFF);
            reply[2] = (byte)(carried >> 8);
            if ((carried & (1 << Sensor1Temperature)) != 0)
            {
                var value = BitConverter.GetBytes((float)TemperatureCelsius);
                if (!BitConverter.IsLittleEndian)
                    Array.Reverse(value);
                Array.Copy(value, 0, reply, 3, 4);
            }
            if ((carried & (1 << BatteryCondition)) != 0)
                reply[7] = (byte)BatteryLevel;
            if ((carried & (1 << FirmwareVersion)) != 0)
            {
                var firmware = Encoding.ASCII.GetBytes(Firmware);
                Array.Copy(firmware, 0, reply, 8, Math.Min(8, firmware.Length));
            }
            Send(reply);
        }

        void Send(byte[] packet)
        {
            PacketStream link;
            lock (gate)
                link = toApp;
            link?.Put(packet);
        }

        /// <summary>One direction of the link: a read returns one whole packet (blocking until one comes); a write hands the bytes to the receiver.</summary>
        sealed class PacketStream : Stream
        {
            readonly BlockingCollection<byte[]> packets = new BlockingCollection<byte[]>();
            readonly Action<byte[]> receiver;

            public PacketStream(Action<byte[]> receiver)
            {
                this.receiver = receiver;
            }

            public void Put(byte[] packet)
            {
                if (!packets.IsAddingCompleted)
                    packets.Add(packet);
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                byte[] packet;
                try
                {
                    packet = packets.Take();
                }
                catch (InvalidOperationException)
                {
                    throw new IOException("bt socket closed, read return: -1");
                }
                var length = Math.Min(count, packet.Length);
                Array.Copy(packet, 0, buffer, offset, length);
                return length;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                if (packets.IsAddingCompleted)
                    throw new IOException("Broken pipe");
                var data = new byte[count];
                Array.Copy(buffer, offset, data, 0, count);
                receiver?.Invoke(data);
            }

            protected override void Dispose(bool disposing)
            {
                packets.CompleteAdding();
                base.Dispose(disposing);
            }

            public override bool CanRead => receiver == null;
            public override bool CanWrite => receiver != null && !packets.IsAddingCompleted;
            public override bool CanSeek => false;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
        }
    }
}
