// Replacement for Xam.Plugin.Connectivity, which no registry serves: the link state of this
// machine's network interfaces, from System.Net.NetworkInformation.
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using Plugin.Connectivity.Abstractions;

namespace Plugin.Connectivity.Abstractions
{
    /// <summary>
    /// The plugin also has Cellular, Desktop, Wimax and Bluetooth; here any non-Wi-Fi link is
    /// Other.
    /// </summary>
    public enum ConnectionType { WiFi, Other }

    /// <summary>
    /// Lacks the plugin's ConnectivityChanged event and reachability checks.
    /// </summary>
    public interface IConnectivity
    {
        bool IsConnected { get; }
        IEnumerable<ConnectionType> ConnectionTypes { get; }
    }
}

namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
        public static IConnectivity Current { get; } = new InterfaceConnectivity();

        class InterfaceConnectivity : IConnectivity
        {
            static IEnumerable<NetworkInterface> UpInterfaces()
            {
                return NetworkInterface.GetAllNetworkInterfaces().Where(n =>
                    n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
            }

            public bool IsConnected => UpInterfaces().Any();

            public IEnumerable<ConnectionType> ConnectionTypes
            {
                get
                {
                    // Linux names wireless interfaces "wl..." and does not always report their type.
                    return UpInterfaces().Select(n =>
                        n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 || n.Name.StartsWith("wl")
                            ? ConnectionType.WiFi : ConnectionType.Other).Distinct().ToList();
                }
            }
        }
    }
}
