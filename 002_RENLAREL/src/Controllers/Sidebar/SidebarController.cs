/*
 * Serves one GET endpoint. It turns the route's server and cluster into connection credentials and
 * returns, as a string, whatever sidebar URL the sidebar service produces for them.
 */
using Microsoft.AspNetCore.Mvc;
using RENLAREL.Attributes.Authorize;
using RENLAREL.Filters.Action;
using RENLAREL.Models;
using RENLAREL.Models.Controllers;
using RENLAREL.Services;
using RENLAREL.Services.Sidebar;
using System.Threading.Tasks;

namespace RENLAREL.Controllers.Sidebar
{
    [PreventNullOrEmptyArguments]
    public class SidebarController : RENLARELController
    {
        private readonly ISidebarService _sidebarService;

        public SidebarController(
            IResponseService responseService,
            ISidebarService sidebarService) : base(responseService)
        {
            _sidebarService = sidebarService;
        }

        [HttpGet, Route("{server}/{cluster}/url"), RequiresDatabaseAccessRight]
        public async Task<ActionResult<string>> GetSidebarUrl(string server, string cluster)
        {
            var connectionCredentials = GetConnectionCredentials(server, cluster);

            // The string converts implicitly to ActionResult<string>, so the URL becomes the
            // response body and no status is mapped here.
            var result = await _sidebarService.GetSidebarUrl(connectionCredentials);

            return result;
        }
    }
}
