/*
 * Builds and decodes the fixed-length BlueTherm packets for the socket probe configurations.
 * CreateRequest wraps a CreatePacket result in a ProbeRequest, and CreateResponse hands received
 * bytes to ReadPacket; Blue2 calls the same static methods. Commands cross the wire through the
 * paired ToBlueThermCommand and ToCommandType mappings.
 */
using System;
using System.Text;
using AlnoVio.Core.Models;
using AlnoVio.Logging;

namespace AlnoVio.Core.Configurations.Bluetooth
{
    /// <summary>
    /// Probe configuration for the serial BlueTherm probes. Requests and replies are 128-byte packets:
    /// byte 0 the BlueThermCommand, bytes 1-2 the fields carried (bit 1 &lt;&lt; BlueThermProperty,
    /// little-endian), bytes 3-6 the sensor 1 reading (float, Celsius, little-endian), byte 7 the battery
    /// condition in percent and bytes 8-15 the firmware version (ASCII, zero-padded).
    /// </summary>
    internal sealed class BlueTherm : ProbeConfigurationSocket
    {
        public const int PacketLength = 128;

        private static string[] ProbeTypes = new string[] { "BlueTherm", "Blue Therm" };

        /// <summary>
        /// Bit mask of the three fields that a GetValues request asks for and that ReadPacket can
        /// read; CreatePacket splits it over bytes 1 and 2.
        /// </summary>
        private const ushort ValuesCarried =
            (1 << (int)BlueThermProperty.Sensor1Temperature) | (1 << (int)BlueThermProperty.BatteryCondition) | (1 << (int)BlueThermProperty.FirmwareVersion);

        public static bool Matches(string name)
        {
            foreach (var key in ProbeTypes)
            {
                if (name.Contains(key))
                {
                    Logger.Info("Probe Configuration found for " + key);
                    return true;
                }
            }
            return false;
        }

        public override IProbeRequest CreateRequest(CommandType command)
        {
            return new ProbeRequest(Delegate as IDevice, CreatePacket(command));
        }

        public override IProbeResponse CreateResponse(byte[] data)
        {
            return ReadPacket(data);
        }

        internal static byte[] CreatePacket(CommandType command)
        {
            byte[] packet = new byte[PacketLength];
            packet[0] = (byte)ToBlueThermCommand(command);
            // Only a GetValues request carries the field mask; every other command goes out as its
            // command byte followed by 127 zero bytes.
            if (command == CommandType.GetValues)
            {
                packet[1] = (byte)(ValuesCarried & 0xFF);
                packet[2] = (byte)(ValuesCarried >> 8);
            }
            return packet;
        }

        /// <summary>
        /// A short or empty packet reads as Unknown.
        /// </summary>
        internal static IProbeResponse ReadPacket(byte[] data)
        {
            // Sixteen bytes is the least that covers index 15, the last firmware byte, so anything
            // shorter is answered as Unknown rather than read past its end.
            if (data == null || data.Length < 16)
            {
                return new ProbeResponse(CommandType.Unknown, null, 0, null);
            }
            CommandType command = ToCommandType((BlueThermCommand)data[0]);
            // Reads low byte first, as CreatePacket writes it, so bytes 0x34 and 0x12 give 0x1234;
            // each field below is read only when its bit is set and otherwise stays null or 0.
            ushort carried = (ushort)(data[1] | (data[2] << 8));
            Temperature temperature = null;
            double battery = 0;
            string firmware = null;
            if ((carried & (1 << (int)BlueThermProperty.Sensor1Temperature)) != 0)
            {
                // The Celsius float is converted here to Temperature.PreferredUnit, so callers get
                // the preferred unit.
                temperature = new Temperature(BitConverter.ToSingle(LittleEndian(data, 3), 0), TemperatureUnit.Celsius).As(Temperature.PreferredUnit);
            }
            if ((carried & (1 << (int)BlueThermProperty.BatteryCondition)) != 0)
            {
                // The raw byte is used as is, with no scaling or clamping, so it ranges from 0 to
                // 255.
                battery = data[7];
            }
            if ((carried & (1 << (int)BlueThermProperty.FirmwareVersion)) != 0)
            {
                // Trailing zero padding is dropped, so "1.20" followed by four zero bytes reads as
                // "1.20".
                firmware = Encoding.ASCII.GetString(data, 8, 8).TrimEnd('\0');
            }
            return new ProbeResponse(command, temperature, battery, firmware);
        }

        private static byte[] LittleEndian(byte[] data, int offset)
        {
            byte[] value = new byte[4];
            Array.Copy(data, offset, value, 0, 4);
            // BitConverter reads in host order, so on big-endian hosts a copy of the four wire
            // bytes is reversed, leaving data untouched.
            if (!BitConverter.IsLittleEndian)
            {
                Array.Reverse(value);
            }
            return value;
        }

        private static BlueThermCommand ToBlueThermCommand(CommandType command)
        {
            switch (command)
            {
                case CommandType.GetValues:
                    return BlueThermCommand.GetInformation;
                case CommandType.SetValues:
                    return BlueThermCommand.SetInformation;
                case CommandType.ButtonPress:
                    return BlueThermCommand.ButtonPressed;
                case CommandType.ShuttingDown:
                    return BlueThermCommand.ShuttingDown;
            }
            // Commands without a BlueTherm counterpart are sent as BlueThermCommand.Unknown.
            return BlueThermCommand.Unknown;
        }

        private static CommandType ToCommandType(BlueThermCommand command)
        {
            switch (command)
            {
                case BlueThermCommand.GetInformation:
                    return CommandType.GetValues;
                case BlueThermCommand.SetInformation:
                    return CommandType.SetValues;
                case BlueThermCommand.ButtonPressed:
                    return CommandType.ButtonPress;
                case BlueThermCommand.ShuttingDown:
                    return CommandType.ShuttingDown;
            }
            // Inverse of ToBlueThermCommand for the four mapped commands; any other command byte
            // in a reply becomes CommandType.Unknown.
            return CommandType.Unknown;
        }
    }
}
