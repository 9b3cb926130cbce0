// Stand-in for the "Windows" authentication scheme that HTTP.sys provides on Windows (NTLM/Negotiate).
// It names the user from the request's Basic credentials and checks nothing: what the user may do is
// decided by the app's own rights handlers. A request without credentials stays anonymous.
namespace RENLAREL.Stubs.WindowsSignIn
{
    using System;
    using System.Security.Claims;
    using System.Text;
    using System.Text.Encodings.Web;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Authentication;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Options;

    public class WindowsSignInHandler : AuthenticationHandler<AuthenticationSchemeOptions>
    {
        public const string SchemeName = "Windows";

        public WindowsSignInHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
            : base(options, logger, encoder)
        {
        }

        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            string header = this.Request.Headers.Authorization;
            if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                return Task.FromResult(AuthenticateResult.NoResult());

            var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
            var name = credentials.Split(':')[0];
            var identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, name) }, SchemeName);
            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName)));
        }

        protected override Task HandleChallengeAsync(AuthenticationProperties properties)
        {
            this.Response.StatusCode = 401;
            this.Response.Headers.WWWAuthenticate = "Basic realm=\"RENLAREL\"";
            return Task.CompletedTask;
        }
    }

    public static class WindowsSignInExtensions
    {
        /// <summary>
        /// Registers the "Windows" scheme where HTTP.sys is not there to provide it.
        /// </summary>
        public static IServiceCollection AddWindowsSignInStandIn(this IServiceCollection services)
        {
            services.AddAuthentication().AddScheme<AuthenticationSchemeOptions, WindowsSignInHandler>(WindowsSignInHandler.SchemeName, null);
            return services;
        }
    }
}
