/*
 * Pairs admins and users group directory entries with a Success flag, initially false.
 */
using System.DirectoryServices;

namespace RENLAREL.CA.Data
{
    public class DirectoryEntryGroups
    {
        public DirectoryEntry AdminsGroup { get; set; }

        public DirectoryEntry UsersGroup { get; set; }

        public bool Success { get; set; } = false;
    }
}
