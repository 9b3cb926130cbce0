/*
 * Serves the planning tree view for one server and cluster. It builds connection credentials from
 * the route and hands them, with an optional search string, to the tree view service. The node the
 * service returns is sent back as is.
 */
using Microsoft.AspNetCore.Mvc;
using RENLAREL.Attributes.Authorize;
using RENLAREL.Filters.Action;
using RENLAREL.Models.Planning;
using RENLAREL.Services;
using System.Threading.Tasks;

namespace RENLAREL.Controllers.Planning
{
    public class TreeViewController : RENLARELController
    {
        private readonly ITreeViewService _treeViewService;

        public TreeViewController(
            ITreeViewService treeViewService,
            IResponseService responseService
            ) : base(responseService)
        {
            _treeViewService = treeViewService;
        }

        [HttpGet]
        [PreventNullOrEmptyArguments("server", "cluster")]
        [RequiresDatabaseAccessRight]
        [Route("{server}/{cluster}/planning")]
        public async Task<PlanningTreeViewNode> GetPlanningTreeViewNodes(string server, string cluster, [FromQuery] string searchString)
        {
            var connectionCredentials = GetConnectionCredentials(server, cluster);
            var treeView = await _treeViewService.GetPlanningTreeViewNodes(connectionCredentials, searchString);

            return treeView;
        }
    }
}
