// Stand-in for the Xam.Plugin.Connectivity package: reports this machine's network state, raising
// ConnectivityChanged when the network becomes available or unavailable.
using System;
using System.Net.NetworkInformation;
using Plugin.Connectivity.Abstractions;

namespace Plugin.Connectivity.Abstractions
{
    public class ConnectivityChangedEventArgs : EventArgs
    {
        public bool IsConnected { get; set; }
    }

    public delegate void ConnectivityChangedEventHandler(object sender, ConnectivityChangedEventArgs e);

    public interface IConnectivity
    {
        event ConnectivityChangedEventHandler ConnectivityChanged;
    }
}

namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
        public static IConnectivity Current { get; } = new MachineConnectivity();

        private sealed class MachineConnectivity : IConnectivity
        {
            public MachineConnectivity()
            {
                NetworkChange.NetworkAvailabilityChanged += (s, e) =>
                    ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs { IsConnected = e.IsAvailable });
            }

            public event ConnectivityChangedEventHandler ConnectivityChanged;
        }
    }
}
