// Stand-in for the "Windows" authentication scheme that HTTP.sys provides on Windows (NTLM/Negotiate).
// It names the user from the request's Basic credentials and checks nothing: what the user may do is
// decided by the app's own rights handlers. A request without credentials stays anonymous.
// It also stands in for the machine's local Administrators group: the users named in the setting
// WindowsSignIn:LocalAdministrators get that group's SID as a group claim, as Windows sign-in gives its members.
namespace RENLAREL.Stubs.WindowsSignIn
{
    using System;
    using System.Linq;
    using System.Security.Claims;
    using System.Text;
    using System.Text.Encodings.Web;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Authentication;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Options;

    public class WindowsSignInHandler : AuthenticationHandler<AuthenticationSchemeOptions>
    {
        public const string SchemeName = "Windows";

        /// <summary>
        /// Well-known SID of the local Administrators group.
        /// </summary>
        public const string AdministratorsGroupSid = "S-1-5-32-544";

        private readonly IConfiguration configuration;

        public WindowsSignInHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, IConfiguration configuration)
            : base(options, logger, encoder)
        {
            this.configuration = configuration;
        }

        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            string header = this.Request.Headers.Authorization;
            if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                return Task.FromResult(AuthenticateResult.NoResult());

            var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
            var name = credentials.Split(':')[0];
            var identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, name) }, SchemeName);
            if (this.configuration.GetSection("WindowsSignIn:LocalAdministrators").GetChildren().Any(member => string.Equals(member.Value, name, StringComparison.OrdinalIgnoreCase)))
                identity.AddClaim(new Claim(ClaimTypes.GroupSid, AdministratorsGroupSid));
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
