/*
 * Authentication type for a database server, together with a username and password.
 */
namespace RENLAREL.Models
{
    public class DatabaseServerAuthorization
    {
        public DatabaseServerAuthentication AuthenticationType { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
