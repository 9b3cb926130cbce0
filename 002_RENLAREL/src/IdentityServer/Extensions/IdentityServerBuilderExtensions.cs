using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using IdentityServer8;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using RENLAREL.Models.AppConfiguration;

namespace RENLAREL.IdentityServer.Extensions
{
    /// <summary>
    /// Registration of the sign-in service's signing key and of the external identity providers.
    /// </summary>
    public static class IdentityServerBuilderExtensions
    {
        /// <summary>
        /// Signs tokens with the configured .pfx certificate (relative paths are taken from the content root).
        /// Without one, a key is made for this run only (tokens then do not survive a restart).
        /// </summary>
        public static IIdentityServerBuilder AddSigningCredential(this IIdentityServerBuilder builder, IWebHostEnvironment env, IdentityServerConfig idsConfig)
        {
            var certificatePath = idsConfig?.SigningCertificatePath;

            if (string.IsNullOrEmpty(certificatePath))
            {
                Serilog.Log.Warning("No signing certificate is configured (IdentityServerConfig:SigningCertificatePath); a key is made for this run only");
                var key = new RsaSecurityKey(RSA.Create(2048)) { KeyId = Guid.NewGuid().ToString("N") };

                return builder.AddSigningCredential(new SigningCredentials(key, SecurityAlgorithms.RsaSha256));
            }

            if (!Path.IsPathRooted(certificatePath))
            {
                certificatePath = Path.Combine(env.ContentRootPath, certificatePath);
            }

            var certificate = X509CertificateLoader.LoadPkcs12FromFile(certificatePath, idsConfig.SigningCertificatePassword);

            return builder.AddSigningCredential(certificate);
        }

        /// <summary>
        /// Adds an OpenID Connect scheme for every configured external identity provider (and the Zenrevex one).
        /// Their sign-in lands in the external cookie that <c>ExternalController.Callback</c> reads.
        /// </summary>
        public static IServiceCollection AddExternalIdentityProviders(this IServiceCollection services, IdentityServerConfig idsConfig)
        {
            var providers = new List<ExternalIdentityProvider>(idsConfig?.ExternalIdentityProviders ?? new List<ExternalIdentityProvider>());
            if (idsConfig?.ZenrevexIdentityProvider != null)
            {
                providers.Add(idsConfig.ZenrevexIdentityProvider);
            }

            var authenticationBuilder = services.AddAuthentication();
            foreach (var provider in providers)
            {
                authenticationBuilder.AddOpenIdConnect(provider.Scheme, provider.DisplayName ?? provider.Scheme, options =>
                {
                    options.SignInScheme = IdentityServerConstants.ExternalCookieAuthenticationScheme;
                    options.Authority = provider.Authority;
                    options.ClientId = provider.ClientId;
                    options.ClientSecret = provider.ClientSecret;
                    options.ResponseType = "code";
                    options.CallbackPath = $"/signin-{provider.Scheme}";
                    options.SaveTokens = true;
                });

                // as for the sign-in service's own authority: an http address only in Development
                services.AddOptions<OpenIdConnectOptions>(provider.Scheme)
                    .Configure<IWebHostEnvironment>((options, env) => options.RequireHttpsMetadata = !env.IsDevelopment());
            }

            return services;
        }
    }
}
