// Stand-in for IdentityServer8 (not served): the constants RENLAREL uses.
namespace IdentityServer8
{
    public static class IdentityServerConstants
    {
        /// <summary>The cookie scheme that signs users in when ASP.NET Core Identity is not used.</summary>
        public const string DefaultCookieAuthenticationScheme = "idsrv";

        /// <summary>The cookie scheme that holds the result of an external sign-in until it is processed.</summary>
        public const string ExternalCookieAuthenticationScheme = "idsrv.external";
    }
}
