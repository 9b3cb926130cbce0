/*
 * Exposes the signed-in user's name and culture cookie, culture switching, and the listing and
 * editing of a server and cluster's users, their rights and their access flags. Most routed
 * actions build connection credentials from the server and cluster segments and then delegate to
 * the user service. Every action that changes users or user rights first clears the whole user
 * rights cache, so later rights lookups do not come from stale entries. Listing users is gated
 * inside the action by the access-rights result rather than by an attribute.
 */
using FluentValidation.Results;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using RENLAREL.Attributes.Authorize;
using RENLAREL.Extensions;
using RENLAREL.Filters.Action;
using RENLAREL.Models;
using RENLAREL.Models.AppConfiguration;
using RENLAREL.Models.Controllers;
using RENLAREL.Models.DatabaseSettings;
using RENLAREL.Models.Users;
using RENLAREL.Services;
using RENLAREL.Services.Cache;
using RENLAREL.Validators.UserPreferences;

namespace RENLAREL.Controllers
{
    [PreventNullOrEmptyArguments]
    public class UserController : RENLARELController
    {
        /// <summary>
        /// Taken from the options snapshot once at construction, so it holds the configuration as
        /// resolved for the current request.
        /// </summary>
        private readonly CoreSettings _coreSettings;
        private readonly IUserService _userService;
        private readonly IUserRightsCache _userRightsCache;

        public UserController(IOptionsSnapshot<CoreSettings> coreSettings, IUserService userService, IResponseService responseService, IUserRightsCache userRightsCache) : base(responseService)
        {
            _coreSettings = coreSettings.Value;
            _userService = userService;
            _userRightsCache = userRightsCache;
        }

        /// <summary>
        /// Returns an anonymous JSON object. currentCulture is null when the request carries no
        /// Culture cookie.
        /// </summary>
        [HttpGet]
        public ActionResult GetUser() =>
            Json(new
            {
                username = User.Identity.Name,
                currentCulture = Request.Cookies["Culture"],
                hasWindowsAuthentication = _coreSettings.WindowsAuthentication
            });

        /// <summary>
        /// The response body echoes the culture string that was written into the cookie.
        /// </summary>
        [HttpPost, Route("change-culture/{culture}")]
        public IActionResult ChangeCulture(string culture)
        {
            var cultureResult = ChangeCultureWithWindowsAuthentication(culture);

            return Ok(cultureResult);
        }

        [HttpGet, Route("{server}/{cluster}/users")]
        public async Task<ActionResult<IReadOnlyCollection<User>>> GetUsers(string server, string cluster)
        {
            var connectionCredentials = GetConnectionCredentials(server, cluster);
            UserAccessRights userAccessRights = await _userService.GetUserAccessRights(connectionCredentials);

            // Any one of three conditions grants access: database admin, cluster write right, or
            // integration rights equal to the DESIGNER enum name. The comparison ignores case, so
            // "designer" also matches.
            bool userCanAccessUsersPage = userAccessRights.IsDatabaseAdmin ||
                                          userAccessRights.HasClusterWriteRight ||
                                          string.Equals(
                                              userAccessRights.IntegrationRights,
                                              UserIntegrationRights.DESIGNER.ToString(),
                                              StringComparison.OrdinalIgnoreCase);

            if (!userCanAccessUsersPage)
            {
                // Forbid answers 403 through the authentication handler rather than with an error
                // body.
                return Forbid();
            }

            var users = await _userService.GetUsers(connectionCredentials)
                .ToData();

            return Ok(users);
        }

        [HttpGet, Route("{server}/{cluster}/integration-rights")]
        public async Task<ActionResult<string>> GetUserIntegrationRights(string server, string cluster)
        {
            var connectionCredentials = GetConnectionCredentials(server, cluster);

            var integrationRights = await _userService.GetIntegrationRights(connectionCredentials);

            return integrationRights;
        }

        [HttpGet, Route("{server}/{cluster}/has-integration-rights")]
        public async Task<ActionResult<bool>> HasAccessToIntegration(string server, string cluster)
        {
            var connectionCredentials = GetConnectionCredentials(server, cluster);

            var hasIntegrationRights = await _userService.HasRightsToIntegration(connectionCredentials);

            return hasIntegrationRights;
        }

        [HttpGet, Route("{server}/{cluster}/has-planning-rights")]
        public async Task<ActionResult<bool>> HasAccessToPlanning(string server, string cluster)
        {
            var connectionCredentials = GetConnectionCredentials(server, cluster);

            var hasPlanningRights = await _userService.HasRightsToPlanning(connectionCredentials);

            return hasPlanningRights;
        }

        [HttpPost, Route("{server}/{cluster}/users"), RequiresDatabaseAdministratorRight]
        public async Task<ActionResult<RenlarelHttpResponse>> PostUser(string server, string cluster, [FromBody] User user)
        {
            var connectionCredentials = GetConnectionCredentials(server, cluster);
            // The cache is cleared before the update runs, so it is emptied even when the update
            // fails.
            _userRightsCache.InvalidateAll();

            var result = await _userService.UpdateUser(connectionCredentials, user);

            return RenlarelResponse(result);
        }

        [HttpPost, Route("{server}/{cluster}/users/copy"), RequiresDatabaseAdministratorRight]
        public async Task<ActionResult<RenlarelHttpResponse>> CopyUser(string server, string cluster, [FromBody] CopyModel copyUser)
        {
            var connectionCredentials = GetConnectionCredentials(server, cluster);
            // As with PostUser, invalidation happens before the copy, regardless of its outcome.
            _userRightsCache.InvalidateAll();
            var result = await _userService.CopyUser(connectionCredentials, copyUser);

            return RenlarelResponse(result);
        }

        /// <summary>
        /// The popup and grid endpoints share UpdateUsers. The popup reads its list from the JSON
        /// body, while the grid parameter has no binding attribute, so its source follows the
        /// framework's default inference.
        /// </summary>
        [HttpPatch, Route("{server}/{cluster}/users/update"), RequiresDatabaseAdministratorRight]
        public async Task<ActionResult<IEnumerable<User>>> UpdateUsersOnPopup(string server, string cluster, [FromBody] IEnumerable<User> users) =>
             await UpdateUsers(server, cluster, users);

        [HttpPatch, Route("{server}/{cluster}/users"), RequiresDatabaseAdministratorRight]
        public async Task<ActionResult<IEnumerable<User>>> UpdateUsersOnGrid(string server, string cluster, IEnumerable<User> models) =>
             await UpdateUsers(server, cluster, models);

        [HttpPatch, Route("{server}/{cluster}/users/delete"), RequiresDatabaseAdministratorRight]
        public async Task<IActionResult> DeleteUsers(string server, string cluster, [FromBody] IEnumerable<User> users)
        {
            var connectionCredentials = GetConnectionCredentials(server, cluster);
            _userRightsCache.InvalidateAll();
            // ToListAsync drains the returned sequence to its end before NoContent is sent; the
            // resulting list is discarded.
            await _userService.DeleteUsers(connectionCredentials, users).ToListAsync();

            return NoContent();
        }

        /// <summary>
        /// The username comes from the query string, since it is not in the route. This read is
        /// gated by a planning read right at CLUSTER level, unlike the administrator attribute on
        /// the writes.
        /// </summary>
        [HttpGet, Route("{server}/{cluster}/users/rights"), RequiresPlanningReadRight(UserPlanningRights.CLUSTER)]
        public async Task<IEnumerable<UserRight>> GetUserRights(string server, string cluster, string username)
        {
            var connectionCredentials = GetConnectionCredentials(server, cluster);

            var userRights = await _userService.GetUserRights(connectionCredentials, username);

            return userRights;
        }

        [HttpPatch, Route("{server}/{cluster}/users/rights"), RequiresDatabaseAdministratorRight]
        public async Task<ActionResult<IEnumerable<UserRight>>> UpdateUserRights(string server, string cluster, IEnumerable<UserRight> models)
        {
            var connectionCredentials = GetConnectionCredentials(server, cluster);

            // Only the first model's UserName is compared with the caller's, using ordinal,
            // case-sensitive string equality. An empty collection yields null and passes unless
            // the caller's username is also null.
            var firstUser = models.FirstOrDefault();
            if (firstUser?.UserName == connectionCredentials.Username)
            {
                return BadRequest("You cannot change your own user rights.");
            }

            // The cache is cleared only after the self-change check, so a rejected request leaves
            // the cache intact.
            _userRightsCache.InvalidateAll();
            await _userService.UpdateUserRights(connectionCredentials, models).ToListAsync();

            // Echoes the submitted models rather than values read back from the service.
            return Ok(models);
        }

        /// <summary>
        /// The route has no server or cluster segment, so no connection credentials are built for
        /// this check.
        /// </summary>
        [HttpGet, Route("application-admin")]
        public bool IsApplicationAdmin() =>
            _userService.IsApplicationAdmin();

        [HttpGet, Route("{server}/{cluster}/user-access-rights")]
        public async Task<UserAccessRights> GetUserAccessRights(string server, string cluster)
        {
            var connectionCredentials = GetConnectionCredentials(server, cluster);

            var accessRights = await _userService.GetUserAccessRights(connectionCredentials);
            return accessRights;
        }

        /// <summary>
        /// The old cookie is deleted only when the request carried one; the new value is then
        /// appended in every case.
        /// </summary>
        private string ChangeCultureWithWindowsAuthentication(string culture)
        {
            if (Request.Cookies["Culture"] != null)
            {
                Response.Cookies.Delete("Culture");
            }

            // Setting any Expires makes the cookie persistent instead of session-only;
            // DateTimeOffset.MaxValue pushes its expiry as far out as possible.
            var cookieOptions = new CookieOptions { Expires = DateTimeOffset.MaxValue };

            Response.Cookies.Append("Culture", culture, cookieOptions);

            return culture;
        }

        /// <summary>
        /// Both PATCH user endpoints use this helper. It clears the rights cache, drains the
        /// service's update sequence, and returns the input users unchanged with 200.
        /// </summary>
        private async Task<ActionResult<IEnumerable<User>>> UpdateUsers(string server, string cluster, IEnumerable<User> users)
        {
            var connectionCredentials = GetConnectionCredentials(server, cluster);
            _userRightsCache.InvalidateAll();
            await _userService.UpdateUsers(connectionCredentials, users).ToListAsync();

            return Ok(users);
        }
    }
}
