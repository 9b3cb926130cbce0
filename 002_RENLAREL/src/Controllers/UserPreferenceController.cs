/*
 * Loads and saves per-user preferences for a server and cluster, and notifies the maintenance hub
 * when a save switches the MaintenanceMode setting on. Loading returns an empty preferences object
 * for a user the rights cache does not know, and turns any exception into a 400 carrying the
 * message. Saving checks access rights in the action, validates the body, reads the maintenance
 * flag, saves, then reads the flag again to catch the off-to-on change.
 */
using FluentValidation.Results;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading.Tasks;
using RENLAREL.Filters.Action;
using RENLAREL.Models;
using RENLAREL.Models.DatabaseSettings;
using RENLAREL.Models.Users;
using RENLAREL.Services;
using RENLAREL.Services.Hubs;
using RENLAREL.Validators.UserPreferences;
using RENLAREL.Services.Cache;

namespace RENLAREL.Controllers
{
    [PreventNullOrEmptyArguments]
    public class UserPreferenceController : RENLARELController
    {
        private readonly IUserService _userService;
        private readonly IUserPreferenceService _userPreferenceService;
        private readonly IMaintenanceHubService _maintenanceHubService;
        private readonly IUserRightsCache _userRightsCache;

        public UserPreferenceController(IResponseService responseService,
            IUserService userService,
            IUserPreferenceService userPreferenceService,
            IMaintenanceHubService maintenanceHubService,
            IUserRightsCache userRightsCache) : base(responseService)
        {
            _userService = userService;
            _userPreferenceService = userPreferenceService;
            _maintenanceHubService = maintenanceHubService;
            _userRightsCache = userRightsCache;
        }

        [HttpGet, Route("{server}/{cluster}")]
        public async Task<ActionResult<UserPreferences>> GetUserPreferences(string server, string cluster)
        {
            var connectionCredentials = GetConnectionCredentials(server, cluster);
            try
            {
                // The existence check sits inside the try, so a failing lookup also becomes a 400
                // instead of an unhandled error.
                var userExists = await _userRightsCache.UserExists(connectionCredentials, connectionCredentials.Username);
                if (!userExists)
                {
                    // A new default UserPreferences is returned with 200 instead of 404, so an
                    // unknown user receives default values rather than an error.
                    return new UserPreferences();
                }

                var settings = await _userPreferenceService.GetUserPreferences(connectionCredentials);
                return settings;
            }
            catch (Exception ex)
            {
                return BadRequest($"There was an error while trying to fetch User Preferences: '{ex.Message}'");
            }
        }

        [HttpPost, Route("{server}/{cluster}")]
        public async Task<IActionResult> SaveUserPreferences(string server, string cluster, [FromBody] UserPreferences userPreferences)
        {
            var connectionCredentials = GetConnectionCredentials(server, cluster);

            var accessRightService = await _userService.GetUserAccessRights(connectionCredentials);
            // Same rule as the users list: database admin, cluster write right, or DESIGNER
            // integration rights matched case-insensitively, with any one being enough.
            var userCanAccessTemplateData = accessRightService.IsDatabaseAdmin ||
                                            accessRightService.HasClusterWriteRight ||
                                            string.Equals(
                                                accessRightService.IntegrationRights,
                                                UserIntegrationRights.DESIGNER.ToString(),
                                                StringComparison.OrdinalIgnoreCase);

            if (!userCanAccessTemplateData)
            {
                return Forbid();
            }

            // Validation runs after the rights check, so an unauthorized caller gets 403 even with
            // an invalid body; a failed validation returns the whole ValidationResult as the 400
            // body.
            var validator = new UserPreferencesValidator();
            ValidationResult validationResult = await validator.ValidateAsync(userPreferences);
            if (!validationResult.IsValid)
            {
                return BadRequest(validationResult);
            }

            try
            {
                // The flag is read before saving because the notification depends on the
                // transition; reading only afterwards would notify on every save made while the
                // mode stays on.
                bool previousMaintenanceMode = await GetMaintenanceModeFlag(connectionCredentials);

                await _userPreferenceService.SaveUserPreferences(connectionCredentials, userPreferences);

                bool currentMaintenanceMode = await GetMaintenanceModeFlag(connectionCredentials);

                // Turning the mode off, or saving with it unchanged, sends nothing.
                if (!previousMaintenanceMode && currentMaintenanceMode)
                {
                    // only send if the maintenance mode was previously disabled
                    _maintenanceHubService.MaintenanceModeActivated(server, cluster);
                }

                return Ok();
            }
            catch (Exception ex)
            {
                // An exception from either flag read, the save or the hub notification is reported
                // as 400 with its message.
                return BadRequest($"User preferences could not be saved: '{ex.Message}'");
            }
        }

        /// <summary>
        /// Reads the "MaintenanceMode" boolean setting, passing false as the default value.
        /// </summary>
        private async Task<bool> GetMaintenanceModeFlag(ConnectionCredentials connectionCredentials)
        {
            bool maintenanceMode = await _userPreferenceService.GetBooleanSetting(connectionCredentials, "MaintenanceMode", false);
            return maintenanceMode;
        }
    }
}
