/*
 * Describes one external sign-in option: its authentication scheme and text for display.
 */
namespace RENLAREL.IdentityServer.Controllers.Account
{
    public class ExternalProvider
    {
        public string AuthenticationScheme { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
    }
}
