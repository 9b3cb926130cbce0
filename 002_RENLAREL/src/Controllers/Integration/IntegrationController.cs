/*
 * Keeps one HTML string for the integration page as a user preference stored under a fixed key and
 * reached through the server and cluster credentials. Reading needs the integration right, while
 * saving needs the database administrator right.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using RENLAREL.Attributes.Authorize;
using RENLAREL.Filters.Action;
using RENLAREL.Models;
using RENLAREL.Models.Planning;
using RENLAREL.Services;

namespace RENLAREL.Controllers.Integration
{
    [PreventNullOrEmptyArguments]
    public class IntegrationController : RENLARELController
    {
        /// <summary>
        /// Shared by the get and save actions, so both read and write the same setting.
        /// </summary>
        private const string IntegrationHTMLPageName = "Integration_Html_Page";
        private readonly IUserPreferenceService _userPreferenceService;
        
        public IntegrationController(IResponseService responseService, IUserService userService, IUserPreferenceService userPreferenceService) : base(responseService)
        {
            _userPreferenceService = userPreferenceService;
        }

        [HttpGet]
        [RequiresIntegrationRight]
        [Route("{server}/{cluster}")]
        public async Task<ActionResult<string>> GetIntegrationPage(string server, string cluster)
        {
            ConnectionCredentials credentials = GetConnectionCredentials(server, cluster);
            // Returns an empty string when no page has been saved.
            string preference = await _userPreferenceService.GetStringSetting(credentials, IntegrationHTMLPageName, string.Empty);
            return preference;
        }
        
        [HttpPost]
        [RequiresDatabaseAdministratorRight]
        [Route("{server}/{cluster}")]
        public async Task<IActionResult> SaveIntegrationPage(string server, string cluster, [FromBody] HtmlPageModel htmlPage) 
        {
            ConnectionCredentials credentials = GetConnectionCredentials(server, cluster);
            // Stores the content as sent, with no validation or sanitising done here.
            await _userPreferenceService.SetStringSetting(credentials, IntegrationHTMLPageName, htmlPage.content);
            return Ok();
        }
    }
}
