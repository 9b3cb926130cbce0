// Stand-in for IdentityServer8's protocol endpoints (not served): the discovery document, the key set of the signing
// credential, and a token endpoint that gives the user signed in with the sign-in cookie an access token, signed with
// that credential and carrying the profile service's claims. The issuer is the address the request came to.
using System;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using IdentityServer8.Configuration;
using IdentityServer8.Models;
using IdentityServer8.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace IdentityServer8.Hosting
{
    /// <summary>
    /// Answers the discovery document, the key set and token requests; passes every other request on.
    /// </summary>
    internal sealed class ProtocolEndpoints
    {
        public const string DiscoveryPath = "/.well-known/openid-configuration";
        public const string KeysPath = DiscoveryPath + "/jwks";
        public const string TokenPath = "/connect/token";

        private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(1);

        private readonly RequestDelegate next;
        private readonly SigningCredentials credential;

        public ProtocolEndpoints(RequestDelegate next, SigningCredentials credential)
        {
            this.next = next;
            this.credential = credential;
        }

        public Task InvokeAsync(HttpContext context)
        {
            var issuer = context.Request.Scheme + "://" + context.Request.Host + context.Request.PathBase;
            switch (context.Request.Path.Value)
            {
                case DiscoveryPath:
                    return context.Response.WriteAsJsonAsync(new { issuer, jwks_uri = issuer + KeysPath, token_endpoint = issuer + TokenPath });
                case KeysPath:
                    return context.Response.WriteAsJsonAsync(new { keys = new[] { this.PublicKey() } });
                case TokenPath when HttpMethods.IsPost(context.Request.Method):
                    return this.IssueToken(context, issuer);
                default:
                    return this.next(context);
            }
        }

        /// <summary>The signing credential's public RSA key as a JSON web key.</summary>
        private object PublicKey()
        {
            var rsa = this.credential.Key switch
            {
                RsaSecurityKey key => key.Rsa,
                X509SecurityKey key => key.Certificate.GetRSAPublicKey(),
                _ => throw new NotSupportedException("The sign-in service publishes RSA signing keys only."),
            };
            var parameters = rsa.ExportParameters(false);
            return new
            {
                kty = "RSA",
                use = "sig",
                alg = this.credential.Algorithm,
                kid = this.credential.Kid,
                n = Base64UrlEncoder.Encode(parameters.Modulus),
                e = Base64UrlEncoder.Encode(parameters.Exponent),
            };
        }

        /// <summary>
        /// An access token for the signed-in user while the profile service counts him active; else invalid_grant.
        /// </summary>
        private async Task IssueToken(HttpContext context, string issuer)
        {
            var options = context.RequestServices.GetRequiredService<IOptions<IdentityServerOptions>>().Value;
            var signIn = await context.AuthenticateAsync(options.Authentication.CookieAuthenticationScheme ?? IdentityServerConstants.DefaultCookieAuthenticationScheme);
            var profile = context.RequestServices.GetRequiredService<IProfileService>();
            var active = new IsActiveContext(signIn.Principal);
            if (signIn.Succeeded)
            {
                await profile.IsActiveAsync(active);
            }

            if (!signIn.Succeeded || !active.IsActive)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                await context.Response.WriteAsJsonAsync(new { error = "invalid_grant" });
                return;
            }

            var data = new ProfileDataRequestContext { Subject = signIn.Principal };
            await profile.GetProfileDataAsync(data);
            var claims = signIn.Principal.Claims.Where(claim => claim.Type is "sub" or "idp" or "auth_time").Concat(data.IssuedClaims);
            var token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
            {
                Issuer = issuer,
                Subject = new ClaimsIdentity(claims),
                Expires = DateTime.UtcNow.Add(TokenLifetime),
                TokenType = "at+jwt",
                SigningCredentials = this.credential,
            });
            await context.Response.WriteAsJsonAsync(new { access_token = token, token_type = "Bearer", expires_in = (int)TokenLifetime.TotalSeconds });
        }
    }
}
