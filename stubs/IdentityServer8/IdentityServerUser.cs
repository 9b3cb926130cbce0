// Stand-in for IdentityServer8 (not served): the signed-in user and HttpContext.SignInAsync for it, which signs in
// through ASP.NET Core's own cookie sign-in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using IdentityServer8.Configuration;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace IdentityServer8
{
    /// <summary>
    /// A user to sign in: its subject id and the claims that go with it.
    /// </summary>
    public class IdentityServerUser
    {
        public IdentityServerUser(string subjectId)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(subjectId);
            this.SubjectId = subjectId;
        }

        public string SubjectId { get; }

        public string DisplayName { get; set; }

        public string IdentityProvider { get; set; }

        public DateTime? AuthenticationTime { get; set; }

        public ICollection<Claim> AdditionalClaims { get; set; } = new HashSet<Claim>();

        internal ClaimsPrincipal CreatePrincipal(string authenticationType)
        {
            var claims = new List<Claim> { new Claim("sub", this.SubjectId) };
            if (!string.IsNullOrEmpty(this.DisplayName))
            {
                claims.Add(new Claim("name", this.DisplayName));
            }

            if (!string.IsNullOrEmpty(this.IdentityProvider))
            {
                claims.Add(new Claim("idp", this.IdentityProvider));
            }

            var authenticationTime = this.AuthenticationTime ?? DateTime.UtcNow;
            claims.Add(new Claim("auth_time", new DateTimeOffset(authenticationTime.ToUniversalTime()).ToUnixTimeSeconds().ToString(), ClaimValueTypes.Integer64));
            claims.AddRange(this.AdditionalClaims ?? Enumerable.Empty<Claim>());

            return new ClaimsPrincipal(new ClaimsIdentity(claims.Distinct(ClaimComparer.Instance), authenticationType, "name", "role"));
        }

        private sealed class ClaimComparer : IEqualityComparer<Claim>
        {
            public static readonly ClaimComparer Instance = new ClaimComparer();

            public bool Equals(Claim x, Claim y) => x.Type == y.Type && x.Value == y.Value;

            public int GetHashCode(Claim claim) => HashCode.Combine(claim.Type, claim.Value);
        }
    }

    public static class AuthenticationManagerExtensions
    {
        /// <summary>
        /// Signs the user in with the sign-in service's cookie scheme (ASP.NET Core Identity's application cookie
        /// after AddAspNetIdentity).
        /// </summary>
        public static Task SignInAsync(this HttpContext context, IdentityServerUser user, AuthenticationProperties properties)
        {
            ArgumentNullException.ThrowIfNull(context);
            ArgumentNullException.ThrowIfNull(user);
            var options = context.RequestServices.GetRequiredService<IOptions<IdentityServerOptions>>().Value;
            var scheme = options.Authentication.CookieAuthenticationScheme ?? IdentityServerConstants.DefaultCookieAuthenticationScheme;
            return context.SignInAsync(scheme, user.CreatePrincipal(scheme), properties);
        }
    }
}
