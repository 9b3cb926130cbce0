/*
 * Holds the name of one database role.
 */
namespace RENLAREL.Models
{
    public class DatabaseRole
    {
        public string DatabaseRoleName { get; set; }
    }
}
