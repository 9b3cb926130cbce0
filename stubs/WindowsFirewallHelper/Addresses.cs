// Stand-in for the WindowsFirewallHelper package, which is not served: the address kinds a firewall rule holds.
using System.Net;

namespace WindowsFirewallHelper.Addresses
{
    public interface IAddress
    {
    }

    public class SingleIP : IAddress
    {
        public IPAddress Address { get; private set; }

        public static bool TryParse(string text, out SingleIP address)
        {
            address = IPAddress.TryParse(text, out var ip) ? new SingleIP { Address = ip } : null;
            return address != null;
        }
    }

    public class IPRange : IAddress
    {
        public IPAddress Start { get; private set; }
        public IPAddress End { get; private set; }

        public static bool TryParse(string text, out IPRange range)
        {
            range = null;
            var parts = (text ?? string.Empty).Split('-');
            if (parts.Length == 2 && IPAddress.TryParse(parts[0], out var start) && IPAddress.TryParse(parts[1], out var end))
                range = new IPRange { Start = start, End = end };
            return range != null;
        }
    }

    public class NetworkAddress : IAddress
    {
        public IPAddress Address { get; private set; }
        public int PrefixLength { get; private set; }

        public static bool TryParse(string text, out NetworkAddress network)
        {
            network = null;
            var parts = (text ?? string.Empty).Split('/');
            if (parts.Length == 2 && IPAddress.TryParse(parts[0], out var ip) && int.TryParse(parts[1], out var prefix))
                network = new NetworkAddress { Address = ip, PrefixLength = prefix };
            return network != null;
        }
    }
}
