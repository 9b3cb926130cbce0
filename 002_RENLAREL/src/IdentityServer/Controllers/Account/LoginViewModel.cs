/*
 * Extends the login form with the settings the login page uses to decide which sign-in options to
 * show.
 */
using RENLAREL.Models.AppConfiguration;

namespace RENLAREL.IdentityServer.Controllers.Account
{
    public class LoginViewModel: LoginInputModel
    {
        public bool EnableLocalLogin { get; set; } = true;
        public IEnumerable<ExternalProvider> ExternalProviders { get; set; } = Enumerable.Empty<ExternalProvider>();
        /// <summary>
        /// Providers without a display name are hidden, as is the one whose scheme matches
        /// ZenrevexIdentityProvider, which is offered separately.
        /// </summary>
        public IEnumerable<ExternalProvider> VisibleExternalProviders => ExternalProviders.Where(p => !string.IsNullOrWhiteSpace(p.DisplayName) && p.AuthenticationScheme != ZenrevexIdentityProvider?.AuthenticationScheme);
        public GuestUserConfig? GuestUserConfig { get; set; }
        public ExternalProvider? ZenrevexIdentityProvider { get; set; }
        public bool ExternalLoginContainerVisible => VisibleExternalProviders.Any() || GuestUserConfig is not null || ZenrevexIdentityProvider is not null;
        /// <summary>
        /// Login is external-only when local login is off, no guest or ZenrevexIdentityProvider
        /// option exists, and exactly one provider is listed; ExternalLoginScheme then yields that
        /// provider's scheme, and null otherwise.
        /// </summary>
        public bool IsExternalLoginOnly => !EnableLocalLogin && GuestUserConfig == null && ZenrevexIdentityProvider == null && ExternalProviders?.Count() == 1;
        public string? ExternalLoginScheme => IsExternalLoginOnly == true ? ExternalProviders?.SingleOrDefault()?.AuthenticationScheme : null;
        public string HeaderLabel { get; set; }
        public string HeaderDescription { get; set; }
    }
}
