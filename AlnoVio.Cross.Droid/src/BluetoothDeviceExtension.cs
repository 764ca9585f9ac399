/*
 * Turns a Bluetooth device's colon-separated MAC address into a Guid: each hex pair is parsed as
 * one byte and copied into a sixteen-byte array from index 10 on, with earlier bytes left zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Bluetooth;

namespace AlnoVio.Cross.Droid
{
    public static class BluetoothDeviceExtension
    {
        public static Guid DeviceIdFromAddress(this BluetoothDevice device)
        {
            /// Fill with zeros
            byte[] uuid = new byte[16];

            /// Remove all colons from the mac address
            string macWithoutColons = device.Address.Replace(":", "");

            byte[] bytefied = Enumerable.Range(0, macWithoutColons.Length)
                .Where(x => x % 2 == 0)
                .Select(x => Convert.ToByte(macWithoutColons.Substring(x, 2), 16))
                .ToArray();

            // A twelve-digit address gives six bytes, filling indexes 10 to 15 exactly, e.g.
            // "AA:BB:CC:DD:EE:FF" ends the array with AA BB CC DD EE FF.
            bytefied.CopyTo(uuid, 10);

            return new Guid(uuid);
        }
    }
}
