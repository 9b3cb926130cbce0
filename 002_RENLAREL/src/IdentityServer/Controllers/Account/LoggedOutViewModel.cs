/*
 * Holds the values shown after sign-out, including the redirect target and the sign-out iframe
 * address.
 */
namespace RENLAREL.IdentityServer.Controllers.Account
{
    public class LoggedOutViewModel
    {
        public string PostLogoutRedirectUri { get; set; }
        public string SignOutIframeUrl { get; set; }
        public string ClientName { get; set; }
        public string ExternalAuthenticationScheme { get; set; }
        /// <summary>
        /// This is true whenever a scheme is set, even an empty string; only null turns off the
        /// external sign-out.
        /// </summary>
        public bool TriggerExternalSignout => ExternalAuthenticationScheme != null;
        public bool AutomaticRedirectAfterSignOut { get; set; }
        public string LogoutId { get; set; }
    }
}
