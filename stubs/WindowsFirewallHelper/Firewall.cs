// Stand-in for the WindowsFirewallHelper package, which is not served: a plain firewall that keeps
// its rules in memory, with only the members the installer's custom actions call.
using System.Collections.Generic;
using WindowsFirewallHelper.Addresses;

namespace WindowsFirewallHelper
{
    public enum FirewallDirection { Inbound, Outbound }

    public enum FirewallAction { Block, Allow }

    public enum FirewallScope { All, LocalSubnet, Specific }

    [System.Flags]
    public enum FirewallProfiles { Domain = 1, Private = 2, Public = 4 }

    public interface IFirewallRule
    {
        string Name { get; }
        IAddress[] LocalAddresses { get; set; }
        ushort[] LocalPorts { get; set; }
        FirewallDirection Direction { get; set; }
        FirewallAction Action { get; set; }
        bool IsEnable { get; set; }
        FirewallScope Scope { get; set; }
        FirewallProfiles Profiles { get; set; }
    }

    public class FirewallProfile
    {
        public FirewallProfiles Type { get; set; }
    }

    public class FirewallManager
    {
        private class PortRule : IFirewallRule
        {
            public string Name { get; set; }
            public IAddress[] LocalAddresses { get; set; }
            public ushort[] LocalPorts { get; set; }
            public FirewallDirection Direction { get; set; }
            public FirewallAction Action { get; set; }
            public bool IsEnable { get; set; }
            public FirewallScope Scope { get; set; }
            public FirewallProfiles Profiles { get; set; }
        }

        public static FirewallManager Instance { get; } = new FirewallManager();

        public ICollection<IFirewallRule> Rules { get; } = new List<IFirewallRule>();

        public FirewallProfile GetProfile() => new FirewallProfile { Type = FirewallProfiles.Private };

        public IFirewallRule CreatePortRule(FirewallProfiles profiles, string name, ushort port)
        {
            return new PortRule { Name = name, Profiles = profiles, LocalPorts = new[] { port } };
        }
    }
}
