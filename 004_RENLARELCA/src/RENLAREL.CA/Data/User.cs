/*
 * Pairs a directory entry with a group principal for one account.
 */
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;

namespace RENLAREL.CA.Data
{
    public class User
    {
        public DirectoryEntry DirectoryEntry { get; set; }
        public GroupPrincipal GroupPrincipal { get; set; }
    }
}
