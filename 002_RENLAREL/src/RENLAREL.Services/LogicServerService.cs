/*
 * Chooses which logic server configuration applies to a caller. The application-wide value is read
 * once from the options snapshot when the service is built. The caller's stored preferences
 * replace it only when they exist and have their override flag set.
 */
using Microsoft.Extensions.Options;
using RENLAREL.Models;
using RENLAREL.Models.AppConfiguration;
using RENLAREL.Models.DatabaseSettings;

namespace RENLAREL.Services
{
    public class LogicServerService : ILogicServerService
    {
        private readonly IUserPreferenceService _userPreferenceService;
        private readonly LogicServerConfig _logicServerConfigFromApp;

        public LogicServerService(IUserPreferenceService userPreferenceService, IOptionsSnapshot<AppConfiguration> appConfiguration)
        {
            _userPreferenceService = userPreferenceService;
            _logicServerConfigFromApp = appConfiguration.Value.LogicServerConfig;
        }
        public async Task<LogicServerConfig> GetLogicServerConfig(ConnectionCredentials connectionCredentials)
        {
            // The null-conditional operator lets a missing preferences object give null settings,
            // which then falls back to the application default.
            LogicServerSettings logicServerSettings = (await _userPreferenceService.GetUserPreferences(connectionCredentials))?.LogicServerSettings;
            if (!CanOverrideDefaultConfiguration(logicServerSettings))
            {
                return _logicServerConfigFromApp;
            }
            return logicServerSettings;
        }

        /// <summary>
        /// A null settings object, or one with the flag cleared, keeps the application
        /// configuration.
        /// </summary>
        private bool CanOverrideDefaultConfiguration(LogicServerSettings logicServerSettings)
        {
            return logicServerSettings != null && logicServerSettings.OverrideDefaultConfiguration;
        }
    }
}
