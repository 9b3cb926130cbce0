using System;
using System.DirectoryServices;
using System.Net.NetworkInformation;

namespace RENLAREL.WPF.Helpers
{
    /// <summary>
    /// Names of the Active Directory domain this machine belongs to.
    /// </summary>
    public static class ActiveDirectoryUtils
    {
        /// <summary>
        /// Gets the DNS name of the machine's domain, empty when the machine is in no domain.
        /// </summary>
        public static string GetDomainName()
        {
            return IPGlobalProperties.GetIPGlobalProperties().DomainName;
        }

        /// <summary>
        /// Gets the NetBIOS (pre-Windows 2000) name of a domain from its cross-reference in the configuration partition.
        /// </summary>
        /// <param name="dnsDomainName">The DNS name of the domain, e.g. corp.example.com.</param>
        /// <returns>The NetBIOS name, e.g. CORP; empty when the domain can't be asked.</returns>
        public static string GetNetbiosDomainName(string dnsDomainName)
        {
            if (string.IsNullOrEmpty(dnsDomainName))
                return string.Empty;

            try
            {
                using (DirectoryEntry rootDse = new DirectoryEntry($"LDAP://{dnsDomainName}/RootDSE"))
                {
                    string configurationNamingContext = rootDse.Properties["configurationNamingContext"][0].ToString();

                    using (DirectoryEntry partitions = new DirectoryEntry($"LDAP://{dnsDomainName}/CN=Partitions,{configurationNamingContext}"))
                    using (DirectorySearcher searcher = new DirectorySearcher(partitions))
                    {
                        searcher.Filter = $"(&(objectCategory=crossRef)(dnsRoot={dnsDomainName})(netBIOSName=*))";
                        searcher.PropertiesToLoad.Add("netBIOSName");

                        SearchResult result = searcher.FindOne();
                        return result != null ? result.Properties["netBIOSName"][0].ToString() : string.Empty;
                    }
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
