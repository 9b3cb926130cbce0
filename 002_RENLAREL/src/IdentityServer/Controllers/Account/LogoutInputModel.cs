/*
 * Holds the id of the logout request being processed.
 */
namespace RENLAREL.IdentityServer.Controllers.Account
{
    public class LogoutInputModel
    {
        public string LogoutId { get; set; }
    }
}
