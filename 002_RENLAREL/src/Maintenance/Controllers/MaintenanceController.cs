/*
 * Stores and serves one HTML maintenance page per server and cluster. The page is kept as a string
 * setting through the user preference service, under a single fixed key. The GET action reads that
 * setting and the POST action overwrites it, so a read returns whatever was last saved.
 */
using Microsoft.AspNetCore.Mvc;
using RENLAREL.Attributes.Authorize;
using RENLAREL.Filters.Action;
using RENLAREL.Models.Planning;
using RENLAREL.Services;
using System.Threading.Tasks;

namespace RENLAREL.Controllers.Maintenance
{
    [PreventNullOrEmptyArguments]
    public class MaintenanceController : RENLARELController
    {
        private const string MaintenanceHTMLPageName = "Maintenance_Html_Page";

        private readonly IUserPreferenceService _userPreferenceService;

        public MaintenanceController(IResponseService responseService, IUserPreferenceService userPreferenceService) : base(responseService)
        {
            _userPreferenceService = userPreferenceService;
        }

        [HttpGet]
        [RequiresDatabaseAccessRight]
        [Route("{server}/{cluster}")]
        public async Task<ActionResult<string>> GetMaintenancePage(string server, string cluster)
        {
            var connectionCredentials = GetConnectionCredentials(server, cluster);

            // Passing string.Empty as the default means a cluster with no saved page returns an
            // empty string instead of failing the request.
            var htmlPage = await _userPreferenceService.GetStringSetting(connectionCredentials, MaintenanceHTMLPageName, string.Empty);

            return htmlPage;
        }

        /// <summary>
        /// Saving needs the administrator right while reading needs only database access, so
        /// ordinary users can view the page but not change it.
        /// </summary>
        [HttpPost]
        [RequiresDatabaseAdministratorRight]
        [Route("{server}/{cluster}")]
        public async Task<IActionResult> SaveMaintenancePage(string server, string cluster, [FromBody] HtmlPageModel htmlPage)
        {
            var connectionCredentials = GetConnectionCredentials(server, cluster);

            await _userPreferenceService.SetStringSetting(connectionCredentials, MaintenanceHTMLPageName, htmlPage.content);

            return Ok();
        }
    }
}
