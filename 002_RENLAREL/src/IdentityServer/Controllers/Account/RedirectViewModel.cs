/*
 * Holds the single target address for a redirect view.
 */
namespace RENLAREL.IdentityServer.Controllers.Account
{
    public class RedirectViewModel
    {
        public string RedirectUrl { get; set; }
    }
}
