/*
 * Builds a one-line localized status text for a device, with the connection state first. When the
 * device is connected and mixins is true, battery and temperature readings follow, and the parts
 * are joined with " • ".
 */
using AlnoVio.Core;
using AlnoVio.Core.Models;
using AlnoVio.Core.Resources;
using System;
using System.Collections.Generic;

namespace AlnoVio.Cross.Extensions
{
    public static class BluetoothDeviceExtensions
    {
        public static string ToLocalizedDescription(this IDevice device, bool mixins = true)
        {
            var descriptions = new List<String>();
            switch (device.Status)
            {
                case ProbeState.Connected:
                    descriptions.Add(AppResources.Connected);
                    break;
                case ProbeState.Connecting:
                    descriptions.Add(AppResources.ProbeConnecting);
                    break;
                case ProbeState.Disconnected:
                    descriptions.Add(AppResources.ProbeDisconnected);
                    break;
                case ProbeState.Disconnecting:
                    descriptions.Add(AppResources.Disconnecting);
                    break;
                case ProbeState.Disabled:
                    descriptions.Add(AppResources.Disabled);
                    break;
                case ProbeState.Unknown:
                    descriptions.Add(AppResources.Unknown);
                    break;
                // Any state without its own localized label falls back to the enum member's name.
                default:
                    descriptions.Add(device.Status.ToString());
                    break;
            }
            if (device.Status == ProbeState.Connected && mixins)
            {
                // A null or zero battery level is left out rather than shown as 0.0%.
                if (device.BatteryLevel != null && device.BatteryLevel > 0)
                {
                    // The level is formatted with one decimal place, so a level of 87 becomes
                    // "87.0" followed by a percent sign.
                    descriptions.Add(AppResources.Battery + " " + ((double)device.BatteryLevel).ToString("0.0") + "%");
                }

                // The temperature is added exactly as its default string form, with no formatting
                // or unit.
                if (device.Temperature != null)
                {
                    descriptions.Add($"{device.Temperature}");
                }
            }
            // A connected device with a battery level and a temperature gives three parts (state,
            // battery, temperature); any other state gives the state text alone.
            return String.Join(" • ", descriptions.ToArray());
        }
    }
}
