/*
 * Collects facts about the running application from separate sources: the server's bound
 * addresses, the current HTTP request, configuration options, the entry assembly's version
 * attribute and an environment variable. Each method reads its own source independently, and
 * nothing is shared between calls except the values captured in the constructor.
 */
using System;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using RENLAREL.Models.AppConfiguration;

namespace RENLAREL.Services
{
    public class AppInfoService : IAppInfoService
    {
        private readonly IServer _server;
        private readonly CoreSettings _coreSettings;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly AppConfiguration _appConfiguration;

        public AppInfoService(IServer server, IHttpContextAccessor httpContextAccessor, IOptionsSnapshot<CoreSettings> coreSettings, IOptionsSnapshot<AppConfiguration> appConfiguration)
        {
            _server = server;
            _coreSettings = coreSettings.Value;
            _httpContextAccessor = httpContextAccessor;
            _appConfiguration = appConfiguration.Value;
        }

        public string GetAppHostName()
        {
            return _server?.Features?.Get<IServerAddressesFeature>()?.Addresses?.FirstOrDefault()?.TrimEnd('/');
        }

        public string GetAppDomainName()
        {
            // This needs a request in progress, because HttpContext is used without a null check.
            var request = _httpContextAccessor.HttpContext.Request;
            var result = $"{request.Scheme}://{request.Host}/";
            return result;
        }

        public string GetAppSettingsDomainName()
        {
            return _coreSettings.DomainName;
        }

        public string GetAppVersion()
        {
            // The version string comes from the entry assembly's
            // AssemblyInformationalVersionAttribute, not from the assembly version number.
            return Assembly
                .GetEntryAssembly()
                .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
                .InformationalVersion;
        }

        public string GetAppName()
        {
            // The configured name is used only if it is non-empty and appears in
            // AvailableAppNames; anything else falls back to the default.
            if (string.IsNullOrEmpty(_appConfiguration.AppName) ||
                !RENLAREL.Constants.Configuration.AvailableAppNames.Contains(_appConfiguration.AppName))
            {
                return "RENLAREL";
            }

            return _appConfiguration.AppName;
        }

        public bool IsHostedOnAzure()
        {
            // Azure App Service sets WEBSITE_SITE_NAME, and any non-empty value counts as hosted
            // there.
            return !String.IsNullOrEmpty(Environment.GetEnvironmentVariable("WEBSITE_SITE_NAME"));
        }
    }
}
