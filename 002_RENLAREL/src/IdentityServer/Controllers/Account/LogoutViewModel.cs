/*
 * Logout input plus a flag, true by default, for showing the prompt.
 */
namespace RENLAREL.IdentityServer.Controllers.Account
{
    public class LogoutViewModel: LogoutInputModel
    {
        public bool ShowLogoutPrompt { get; set; } = true;
    }
}
