// Stand-in for Crestron.SimplSharp's CrestronEthernetHelper: reads this machine's network adapters.
using System.Linq;
using System.Net.NetworkInformation;

namespace Crestron.SimplSharp
{
    public static class CrestronEthernetHelper
    {
        public enum ETHERNET_PARAMETER_TO_GET
        {
            GET_MAC_ADDRESS
        }

        // The adapter's MAC address as aa:bb:cc:dd:ee:ff, the adapter counted among this machine's
        // adapters that have one; "" when there is no such adapter.
        public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, short adapter)
        {
            byte[][] addresses = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().GetAddressBytes())
                .Where(b => b.Length == 6)
                .ToArray();
            if (adapter < 0 || adapter >= addresses.Length) return string.Empty;
            return string.Join(":", addresses[adapter].Select(b => b.ToString("x2")));
        }
    }
}
