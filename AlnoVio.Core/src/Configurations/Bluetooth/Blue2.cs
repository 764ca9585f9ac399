/*
 * Probe configuration, matched by name, that uses BlueTherm's packet building and reading, so
 * Blue2 requests and replies share the 128-byte BlueTherm layout.
 */
using AlnoVio.Core.Models;
using AlnoVio.Logging;

namespace AlnoVio.Core.Configurations.Bluetooth
{
    /// <summary>
    /// Probe configuration for the serial Blue2 probes, which speak the BlueTherm packet protocol.
    /// </summary>
    internal sealed class Blue2 : ProbeConfigurationSocket
    {
        private static string[] ProbeTypes = new string[] { "Blue2", "Blue 2" };

        /// <summary>
        /// Runs a case-sensitive substring test against each name in ProbeTypes; the first hit is
        /// logged and ends the search.
        /// </summary>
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
            // If Delegate does not implement IDevice, the request's Device is null.
            return new ProbeRequest(Delegate as IDevice, BlueTherm.CreatePacket(command));
        }

        public override IProbeResponse CreateResponse(byte[] data)
        {
            return BlueTherm.ReadPacket(data);
        }
    }
}
