/*
 * Exception that carries only a message, handed unchanged to Exception.
 */
using System;

namespace AlnoVio.Core.Exceptions
{
    public class ProbeGattPairedToOsException : Exception
    {
        public ProbeGattPairedToOsException(string message) : base(message)
        {
        }
    }
}
