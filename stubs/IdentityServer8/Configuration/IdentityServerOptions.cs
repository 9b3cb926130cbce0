// Stand-in for IdentityServer8's options (not served): the cookie settings RENLAREL sets.
using System;

namespace IdentityServer8.Configuration
{
    public class IdentityServerOptions
    {
        public AuthenticationOptions Authentication { get; set; } = new AuthenticationOptions();
    }

    public class AuthenticationOptions
    {
        /// <summary>The scheme users are signed in with; null for <see cref="IdentityServerConstants.DefaultCookieAuthenticationScheme"/>.</summary>
        public string CookieAuthenticationScheme { get; set; }

        public TimeSpan CookieLifetime { get; set; } = TimeSpan.FromHours(10);

        public bool CookieSlidingExpiration { get; set; }
    }
}
