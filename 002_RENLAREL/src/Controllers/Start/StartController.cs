/*
 * Reads and writes one HTML start page per server and cluster, stored through the user preference
 * service as a string setting under a fixed key. GET returns the stored HTML and passes an empty
 * string as the default for a missing setting. POST replaces the value with the posted model's
 * content.
 */
using Microsoft.AspNetCore.Mvc;
using RENLAREL.Attributes.Authorize;
using RENLAREL.Filters.Action;
using RENLAREL.Models;
using RENLAREL.Models.Planning;
using RENLAREL.Services;
using System.Threading.Tasks;

namespace RENLAREL.Controllers.Start
{
    [PreventNullOrEmptyArguments]
    public class StartController : RENLARELController
    {
        /// <summary>
        /// The read and the write share this key so they address the same setting; renaming it
        /// would leave any page saved under the old key unreachable.
        /// </summary>
        private const string ClusterStartHTMLPageName = "ClusterStart_Html_Page";
        private readonly IUserPreferenceService _userPreferenceService;

        public StartController(IResponseService responseService,
            IUserPreferenceService userPreferenceService) : base(responseService)
        {
            _userPreferenceService = userPreferenceService;
        }

        [HttpGet, Route("{server}/{cluster}"), RequiresDatabaseAccessRight]
        public async Task<ActionResult<string>> GetClusterStartPage(string server, string cluster)
        {
            var connectionCredentials = GetConnectionCredentials(server, cluster);

            var htmlPage = await _userPreferenceService.GetStringSetting(connectionCredentials, ClusterStartHTMLPageName, string.Empty);

            return htmlPage;
        }

        /// <summary>
        /// Saving carries RequiresDatabaseAdministratorRight, while reading carries
        /// RequiresDatabaseAccessRight.
        /// </summary>
        [HttpPost, Route("{server}/{cluster}"), RequiresDatabaseAdministratorRight]
        public async Task<IActionResult> SaveClusterStartPage(string server, string cluster, [FromBody] HtmlPageModel htmlPage)
        {
            var connectionCredentials = GetConnectionCredentials(server, cluster);

            // Only the model's content field is stored; the method returns 200 with no body once
            // the setting call completes.
            await _userPreferenceService.SetStringSetting(connectionCredentials, ClusterStartHTMLPageName, htmlPage.content);

            return Ok();
        }
    }
}
