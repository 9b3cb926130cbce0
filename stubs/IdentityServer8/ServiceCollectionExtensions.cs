// Stand-in for IdentityServer8's registration (not served): AddIdentityServer and its builder, the stores,
// ASP.NET Identity and profile-service hooks, the signing credential, UseIdentityServer (which adds the protocol
// endpoints), and the Bearer-token check (which is handed to ASP.NET Core's JwtBearer handler).
using System;
using System.Security.Cryptography.X509Certificates;
using IdentityServer8;
using IdentityServer8.Configuration;
using IdentityServer8.EntityFramework.DbContexts;
using IdentityServer8.EntityFramework.Options;
using IdentityServer8.Hosting;
using IdentityServer8.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;

namespace Microsoft.Extensions.DependencyInjection
{
    public interface IIdentityServerBuilder
    {
        IServiceCollection Services { get; }
    }

    internal sealed class IdentityServerBuilder : IIdentityServerBuilder
    {
        public IdentityServerBuilder(IServiceCollection services)
        {
            this.Services = services;
        }

        public IServiceCollection Services { get; }
    }

    public static class IdentityServerServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the sign-in service: its options, the interaction and event services, and its two cookie schemes.
        /// </summary>
        public static IIdentityServerBuilder AddIdentityServer(this IServiceCollection services, Action<IdentityServerOptions> setupAction)
        {
            ArgumentNullException.ThrowIfNull(services);
            services.Configure(setupAction ?? (_ => { }));
            services.TryAddScoped<IIdentityServerInteractionService, InteractionService>();
            services.TryAddSingleton<IEventService, LoggingEventService>();

            services.AddAuthentication()
                .AddCookie(IdentityServerConstants.DefaultCookieAuthenticationScheme)
                .AddCookie(IdentityServerConstants.ExternalCookieAuthenticationScheme);
            services.AddOptions<CookieAuthenticationOptions>(IdentityServerConstants.DefaultCookieAuthenticationScheme)
                .Configure<IOptions<IdentityServerOptions>>((cookie, options) =>
                {
                    cookie.ExpireTimeSpan = options.Value.Authentication.CookieLifetime;
                    cookie.SlidingExpiration = options.Value.Authentication.CookieSlidingExpiration;
                });

            return new IdentityServerBuilder(services);
        }
    }

    public static class IdentityServerBuilderExtensions
    {
        public static IIdentityServerBuilder AddOperationalStore(this IIdentityServerBuilder builder, Action<OperationalStoreOptions> storeOptionsAction = null)
        {
            var options = new OperationalStoreOptions();
            storeOptionsAction?.Invoke(options);
            builder.Services.AddDbContext<PersistedGrantDbContext>(db => options.ConfigureDbContext?.Invoke(db));
            return builder;
        }

        public static IIdentityServerBuilder AddConfigurationStore(this IIdentityServerBuilder builder, Action<ConfigurationStoreOptions> storeOptionsAction = null)
        {
            var options = new ConfigurationStoreOptions();
            storeOptionsAction?.Invoke(options);
            builder.Services.AddDbContext<ConfigurationDbContext>(db => options.ConfigureDbContext?.Invoke(db));
            return builder;
        }

        /// <summary>
        /// Signs users in with ASP.NET Core Identity's application cookie.
        /// </summary>
        public static IIdentityServerBuilder AddAspNetIdentity<TUser>(this IIdentityServerBuilder builder)
            where TUser : class
        {
            builder.Services.Configure<IdentityServerOptions>(options =>
                options.Authentication.CookieAuthenticationScheme = IdentityConstants.ApplicationScheme);
            return builder;
        }

        public static IIdentityServerBuilder AddProfileService<T>(this IIdentityServerBuilder builder)
            where T : class, IProfileService
        {
            builder.Services.AddTransient<IProfileService, T>();
            return builder;
        }

        /// <summary>
        /// Registers the key that access tokens are signed with and that the key set publishes.
        /// </summary>
        public static IIdentityServerBuilder AddSigningCredential(this IIdentityServerBuilder builder, SigningCredentials credential)
        {
            ArgumentNullException.ThrowIfNull(credential);
            builder.Services.AddSingleton(credential);
            return builder;
        }

        public static IIdentityServerBuilder AddSigningCredential(this IIdentityServerBuilder builder, X509Certificate2 certificate)
        {
            ArgumentNullException.ThrowIfNull(certificate);
            return builder.AddSigningCredential(new SigningCredentials(new X509SecurityKey(certificate), SecurityAlgorithms.RsaSha256));
        }
    }

    public static class IdentityServerAuthenticationExtensions
    {
        /// <summary>
        /// Checks Bearer tokens (JWTs) from the sign-in service; handed to ASP.NET Core's JwtBearer handler.
        /// </summary>
        public static AuthenticationBuilder AddIdentityServerAuthentication(this AuthenticationBuilder builder, string authenticationScheme, Action<JwtBearerOptions> configureOptions)
        {
            return builder.AddJwtBearer(authenticationScheme, configureOptions);
        }
    }
}

namespace Microsoft.AspNetCore.Builder
{
    public static class IdentityServerApplicationBuilderExtensions
    {
        /// <summary>
        /// Checks that AddIdentityServer was called and adds the protocol endpoints: discovery, keys and token.
        /// </summary>
        public static IApplicationBuilder UseIdentityServer(this IApplicationBuilder app)
        {
            ArgumentNullException.ThrowIfNull(app);
            if (app.ApplicationServices.GetService<IServiceProviderIsService>()?.IsService(typeof(IIdentityServerInteractionService)) != true)
            {
                throw new InvalidOperationException("Call services.AddIdentityServer() before app.UseIdentityServer().");
            }

            return app.UseMiddleware<ProtocolEndpoints>();
        }
    }
}
