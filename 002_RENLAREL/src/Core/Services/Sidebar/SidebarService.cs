/*
 * Picks the sidebar URL in order of precedence. The first choice is the user's "SidebarUrl" text
 * preference, then the SidebarUrl from configuration, then a default built from a constant prefix
 * plus the app name and version.
 */
using Microsoft.Extensions.Options;
using RENLAREL.Models;
using RENLAREL.Models.AppConfiguration;
using System.Threading.Tasks;

namespace RENLAREL.Services.Sidebar
{
    public class SidebarService : ISidebarService
    {
        private readonly CoreSettings _coreSettings;
        private readonly IUserPreferenceService _userPreferenceService;
        private readonly IAppInfoService _appInfoService;

        public SidebarService(
            IOptionsSnapshot<CoreSettings> coreSettings,
            IUserPreferenceService userPreferenceService,
            IAppInfoService appInfoService
            )
        {
            _coreSettings = coreSettings.Value;
            _userPreferenceService = userPreferenceService;
            _appInfoService = appInfoService;
        }

        public async Task<string> GetSidebarUrl(ConnectionCredentials connectionCredentials)
        {
            // The default is built on every call, even when a higher-priority URL is found.
            var defaultSidebarUrl = $"{Constants.Configuration.DefaultSidebarUrlPrefix}/{_appInfoService.GetAppName()}/{_appInfoService.GetAppVersion()}";

            var sidebarUrl = await _userPreferenceService.GetTextSetting(connectionCredentials, "SidebarUrl", string.Empty);
            // An empty string counts as unset at each level. Example: if the preference is empty
            // and configuration has no SidebarUrl, the result is "prefix/appName/appVersion".
            var resultUrl = !string.IsNullOrEmpty(sidebarUrl) ? sidebarUrl : (!string.IsNullOrEmpty(_coreSettings?.SidebarUrl) ? _coreSettings.SidebarUrl : defaultSidebarUrl);

            return resultUrl;
        }
    }
}
