/*
 * Shared base and message types for the serial probe configurations. A subclass builds a
 * ProbeRequest from a command and turns received bytes into a ProbeResponse. The base supplies the
 * RFCOMM protocol name and the Serial Port Profile service id, both of which can be overridden.
 */
using System;
using AlnoVio.Core.Models;

namespace AlnoVio.Core.Configurations.Bluetooth
{
    /// <summary>
    /// Base of the serial (RFCOMM) probe configurations: the probe's identity and the Serial Port
    /// Profile service its socket connects to; each probe type builds its requests and reads its replies.
    /// </summary>
    public abstract class ProbeConfigurationSocket : IProbeConfigurationSocket
    {
        private static readonly Guid serialPortServiceId = Guid.Parse("00001101-0000-1000-8000-00805f9b34fb");

        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public string Manufacturer { get; set; }
        public string ModelNumber { get; set; }
        public string SerialNumber { get; set; }
        public string HardwareVersion { get; set; }
        public string FirmwareVersion { get; set; }

        public IConfigurationDelegateSocket Delegate { get; set; }

        public virtual string Protocol => "RFCOMM";

        public virtual Guid ServiceIdentifier => serialPortServiceId;

        public abstract IProbeRequest CreateRequest(CommandType command);

        public abstract IProbeResponse CreateResponse(byte[] data);
    }

    public class ProbeRequest : IProbeRequest
    {
        private readonly byte[] _data;

        public ProbeRequest(IDevice device, byte[] data)
        {
            Device = device;
            _data = data;
        }

        public IDevice Device { get; }

        public byte[] Serialize()
        {
            // Returns the array given to the constructor itself, not a copy, so changes made to
            // that array after construction show up in what is sent.
            return _data;
        }
    }

    public class ProbeResponse : IProbeResponse
    {
        /// <summary>
        /// All four values are set once here and exposed read-only; an unreadable packet gives
        /// Unknown, null, 0 and null.
        /// </summary>
        public ProbeResponse(CommandType command, Temperature temperature, double batteryLevel, string firmwareVersion)
        {
            Command = command;
            Temperature = temperature;
            BatteryLevel = batteryLevel;
            FirmwareVersion = firmwareVersion;
        }

        public CommandType Command { get; }
        public double BatteryLevel { get; }
        public string FirmwareVersion { get; }
        public Temperature Temperature { get; }
    }
}
