/*
 * Handles planning tabs for a given server and cluster: listing them, reading their data source
 * rows and column names, and saving tabs, layouts and parameter JSON. It also copies, moves,
 * deletes, exports and imports them. Every action first turns the server and cluster route values
 * into connection credentials and passes them to the tab or import/export service. Most reads
 * check planning read rights through the user service before touching data and return Forbid when
 * that fails. The layout and parameter writes first load the target tab and return BadRequest when
 * it is not found.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using RENLAREL.Attributes.Authorize;
using RENLAREL.Extensions;
using RENLAREL.Filters.Action;
using RENLAREL.Models;
using RENLAREL.Models.Controllers;
using RENLAREL.Models.ImportExport;
using RENLAREL.Models.Planning;
using RENLAREL.Models.Users;
using RENLAREL.Services;
using RENLAREL.Services.Planning;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RENLAREL.Controllers.Planning
{
    [PreventNullOrEmptyArguments]
    public class TabController : RENLARELController
    {
        /// <summary>
        /// The tab service does tab reads and writes, and the import/export service handles export
        /// availability and file import. The preference service supplies the user's tab preferences
        /// for layout sync, and the user service answers rights and admin questions.
        /// </summary>
        private readonly ITabService _tabService;
        private readonly IImportExportService _importExportService;
        private readonly IUserPreferenceService _userPreferenceService;
        private readonly IUserService _userService;

        public TabController(
            IResponseService responseService,
            ITabService tabService,
            IImportExportService importExportService,
            IUserPreferenceService userPreferenceService,
            IUserService userService) : base(responseService)
        {
            _tabService = tabService;
            _importExportService = importExportService;
            _userPreferenceService = userPreferenceService;
            _userService = userService;
        }

        [HttpGet]
        [Route("{server}/{cluster}")]
        public async Task<ActionResult<RenlarelHttpResponse<IReadOnlyCollection<Tab>>>> GetTabs(string server, string cluster, [FromQuery] PlanningContext context)
        {
            var connectionCredentials = GetConnectionCredentials(server, cluster);

            // The query context carries the factory and product line whose read right is tested;
            // on failure the tabs are never fetched.
            if (!await _userService.HasReadRightsToPlanningObject(connectionCredentials, context))
            {
                return Forbid();
            }

            var getTabsResult = await _tabService.GetTabs(connectionCredentials, context);

            return RenlarelResponse(getTabsResult);
        }

        [HttpGet]
        [RequiresPlanningReadRight(UserPlanningRights.CLUSTER)]
        [Route("{server}/{cluster}/datasource")]
        public async Task<ActionResult<RenlarelHttpResponse<IReadOnlyCollection<EndUserObject>>>> GetAvailableDataSources(string server, string cluster, [FromQuery] bool showAll)
        {
            var connectionCredentials = GetConnectionCredentials(server, cluster);

            // showAll is passed through unchanged; what it widens is decided by the tab service.
            var result = await _tabService.GetAvailableDatasources(connectionCredentials, showAll);

            return RenlarelResponse(result);
        }

        [HttpPost]
        [Route("{server}/{cluster}/datasource")]
        public async Task<ActionResult<RenlarelHttpResponse<IReadOnlyCollection<IDictionary<string, object>>>>> GetTabData(string server, string cluster, [FromBody] GetTabDataModel model)
        {
            var connectionCredentials = GetConnectionCredentials(server, cluster);

            // A PlanningContext is built from the body's factory and product line, so the same
            // read-right check as GetTabs applies to a POST body.
            if (!await _userService.HasReadRightsToPlanningObject(connectionCredentials, new PlanningContext { Factory = model.Factory, ProductLine = model.ProductLine }))
            {
                return Forbid();
            }

            // The rights check runs first, so a caller without read rights gets Forbid even when
            // the datasource is also missing.
            if (string.IsNullOrEmpty(model.Datasource))
            {
                return BadRequest("Tab does not have a correctly specified datasource");
            }

            var result = await _tabService.GetTabData(connectionCredentials, model);

            return RenlarelResponse(result);
        }

        [HttpPost]
        [Route("{server}/{cluster}/columns")]
        public async Task<ActionResult<RenlarelHttpResponse<IReadOnlyCollection<string>>>> GetTabColumnNames(
            string server, string cluster, [FromBody] GetTabDataModel model)
        {
            var connectionCredentials = GetConnectionCredentials(server, cluster);

            // The checks run in the same order as GetTabData: read rights first, then a non-empty
            // datasource, before column names are requested.
            if (!await _userService.HasReadRightsToPlanningObject(connectionCredentials, new PlanningContext { Factory = model.Factory, ProductLine = model.ProductLine }))
            {
                return Forbid();
            }

            if (string.IsNullOrEmpty(model.Datasource))
            {
                return BadRequest("Tab does not have a correctly specified datasource");
            }

            var result = await _tabService.GetTabColumnNames(connectionCredentials, model);

            return RenlarelResponse(result);
        }

        [HttpPost]
        [Route("{server}/{cluster}")]
        public async Task<IActionResult> PostTabs(string server, string cluster, [FromBody] Tab[] tabs)
        {
            var connectionCredentials = GetConnectionCredentials(server, cluster);

            // All tabs are validated before any is saved, so one invalid tab rejects the whole
            // batch. For example, with three tabs where the second is invalid, none are written.
            if (tabs.Any(tab => tab.HasInvalidProperties))
            {
                return BadRequest("One or more tabs have invalid properties");
            }

            // Tabs are saved one at a time in array order; if a save throws, earlier tabs stay
            // saved and later ones are not attempted.
            foreach (var tab in tabs)
            {
                await _tabService.PostTab(connectionCredentials, tab);
            }

            // The response echoes the tabs exactly as they were received in the body.
            return Ok(tabs);
        }

        [HttpPost]
        [Route("{server}/{cluster}/layouts")]
        public async Task<ActionResult<RenlarelHttpResponse<IReadOnlyCollection<TabLayout>>>> GetTabLayouts(string server, string cluster, [FromBody] GetTabLayoutsModel model)
        {
            var connectionCredentials = GetConnectionCredentials(server, cluster);

            // The read right is tested against the context inside the POST body rather than query
            // values.
            if (!await _userService.HasReadRightsToPlanningObject(connectionCredentials, model.Context))
            {
                return Forbid();
            }

            var result = await _tabService.GetTabLayouts(connectionCredentials, model);

            return RenlarelResponse(result);
        }

        [HttpPost]
        [Route("{server}/{cluster}/layout/user-specific")]
        public async Task<IActionResult> PostUserSpecificTabLayout(string server, string cluster, [FromBody] PostTabLayoutModel model)
        {
            var connectionCredentials = GetConnectionCredentials(server, cluster);
            // The full Tab is loaded because the syncs and the save below need it, not just its
            // id. An unknown TabID ends the request here.
            var tab = await _tabService.GetTab(connectionCredentials, model.Context, model.TabID);

            if (tab == null)
            {
                return BadRequest("Tab does not exist under TabID: " + model.TabID);
            }

            var userPreferences = await _userPreferenceService.GetUserPreferences(connectionCredentials);
            // The user's tab preferences and the admin flag feed the sync model; ForceSync is true
            // only for database administrators.
            var isDBAdmin = await _userService.IsDatabaseAdmin(connectionCredentials);

            var syncTabLayoutsModel = new SyncTabLayoutsModel
            {
                Context = model.Context,
                Preferences = userPreferences.TabPreferences,
                Tab = tab,
                Layout = model.TabLayout,
                ForceSync = isDBAdmin
            };

            // The two checks are independent: a tab flagged as both kinds is synced through both
            // paths, and a tab with neither flag skips syncing. Syncing always happens before the
            // new layout is stored.
            if (tab.IsPivotTab)
            {
                await _tabService.SyncPivotTabLayouts(connectionCredentials, syncTabLayoutsModel);
            }

            if (tab.IsFlexmonsterPivotTab)
            {
                await _tabService.SyncFlexmonsterTabLayouts(connectionCredentials, syncTabLayoutsModel);
            }

            var result = await _tabService.PostTabLayout(connectionCredentials, tab, model.TabLayout);
            // The stored layout's id is taken from the command's output parameter so the saved row
            // can be found again.
            var tabLayoutId = result.Output[SqlCommandOutputParams.OutputID];

            // All layouts of the tab are reloaded and the one whose LayoutID equals the new id is
            // returned; if none matches, the response carries a null value.
            var tabLayout = await _tabService.GetTabLayouts(connectionCredentials, new GetTabLayoutsModel { Context = model.Context, TabID = model.TabID })
                .FirstOrDefault(layout => layout.LayoutID == tabLayoutId);

            return Ok(tabLayout);
        }

        [HttpPost]
        [Route("{server}/{cluster}/layout/default")]
        public async Task<IActionResult> PostDefaultTabLayout(string server, string cluster, [FromBody] PostTabLayoutModel model)
        {
            var connectionCredentials = GetConnectionCredentials(server, cluster);
            var tab = await _tabService.GetTab(connectionCredentials, model.Context, model.TabID);

            if (tab == null)
            {
                return BadRequest("Tab does not exist under TabID: " + model.TabID);
            }

            // Unlike the user-specific path, no preferences are read and no pivot sync runs. The
            // default layout JSON from the body is stored directly, then read back the same way.
            var result = await _tabService.PostDefaultTabLayout(connectionCredentials, tab, model.DefaultLayoutJson);
            var tabLayoutId = result.Output[SqlCommandOutputParams.OutputID];

            var tabLayout = await _tabService.GetTabLayouts(connectionCredentials, new GetTabLayoutsModel { Context = model.Context, TabID = model.TabID })
                .FirstOrDefault(layout => layout.LayoutID == tabLayoutId);

            return Ok(tabLayout);
        }

        [HttpPost]
        [Route("{server}/{cluster}/save-layouts")]
        public async Task<IActionResult> PostTabLayouts(string server, string cluster, [FromBody] PostTabLayoutsModel model)
        {
            var connectionCredentials = GetConnectionCredentials(server, cluster);

            // The tab is resolved once and reused for every layout in the batch.
            var tab = await _tabService.GetTab(connectionCredentials, model.Context, model.TabID);

            if (tab == null)
            {
                return BadRequest("Tab does not exist under TabID: " + model.TabID);
            }

            // Layouts are stored in order; a failure partway leaves the earlier ones stored.
            // Nothing is read back, so the response is an empty 200.
            foreach (var tabLayout in model.TabLayouts)
            {
                await _tabService.PostTabLayout(connectionCredentials, tab, tabLayout);
            }

            return Ok();
        }

        [HttpPost]
        [Route("{server}/{cluster}/parameter")]
        public async Task<IActionResult> PostTabParameterJSON(string server, string cluster, [FromBody] PostTabJSONPropertyModel model)
        {
            var connectionCredentials = GetConnectionCredentials(server, cluster);
            var tab = await _tabService.GetTab(connectionCredentials, model.Context, model.TabID);

            if (tab == null)
            {
                return BadRequest("Tab does not exist under TabID: " + model.TabID);
            }

            // The JSON string is forwarded as is; this action neither parses nor validates it.
            await _tabService.PostTabParameterJSON(connectionCredentials, tab, model.JsonString);

            return Ok();
        }

        [HttpPost]
        [Route("{server}/{cluster}/copy")]
        public async Task<IActionResult> CopyTab(string server, string cluster, [FromBody] CopyTabModel model)
        {
            var connectionCredentials = GetConnectionCredentials(server, cluster);

            // Both ids are required; the check rejects null and empty strings but not
            // whitespace-only ids.
            if (string.IsNullOrEmpty(model.SourceTabID) || string.IsNullOrEmpty(model.TargetTabID))
            {
                return BadRequest("Invalid data have been supplied");
            }

            await _tabService.CopyTab(connectionCredentials, model);

            return Ok();
        }

        [HttpPut]
        [Route("{server}/{cluster}")]
        public async Task<IActionResult> MoveTab(string server, string cluster, [FromBody] MoveTabModel model)
        {
            var connectionCredentials = GetConnectionCredentials(server, cluster);

            await _tabService.MoveTab(connectionCredentials, model);

            return Ok();
        }

        [HttpDelete]
        [Route("{server}/{cluster}")]
        public async Task<IActionResult> DeleteTab(string server, string cluster, [FromQuery] DeleteTabModel model)
        {
            var connectionCredentials = GetConnectionCredentials(server, cluster);

            // The delete model is bound from the query string, and success returns 204 No Content.
            await _tabService.DeleteTab(connectionCredentials, model);

            return NoContent();
        }

        [HttpDelete]
        [Route("{server}/{cluster}/delete-layout")]
        public async Task<IActionResult> DeleteTabLayout(string server, string cluster, [FromQuery] DeleteTabLayout model)
        {
            var connectionCredentials = GetConnectionCredentials(server, cluster);

            await _tabService.DeleteTabLayout(connectionCredentials, model);

            return NoContent();
        }

        [HttpGet]
        [Route("{server}/{cluster}/export/{outputForSqlServer}")]
        public async Task<IActionResult> ExportTab(string server, string cluster, ExportObjectFileTypes outputForSqlServer, [FromQuery] ExportTabModel model)
        {
            var connectionCredentials = GetConnectionCredentials(server, cluster);

            // Export is gated per factory and product line by the import/export service; a false
            // answer yields Forbid before any file is built.
            var isExportTabAvailable = await _importExportService.IsExportAvailable(connectionCredentials, model.Factory, model.ProductLine);

            if (!isExportTabAvailable)
            {
                return Forbid();
            }

            // outputForSqlServer from the route selects the export file type. The service returns
            // the bytes and content type, which are sent without a download file name.
            var fileResult = await _importExportService.ExportTab(connectionCredentials, model, outputForSqlServer);
            return File(fileResult.FileContents, fileResult.ContentType);
        }

        [HttpPost]
        [Route("{server}/{cluster}/import/{tabId}")]
        [RequestSizeLimit(104857600)]
        [RequiresDatabaseAdministratorRight]
        [PreventNullOrEmptyArguments(nameof(server), nameof(cluster), nameof(tabId))]
        public async Task<ActionResult<RenlarelHttpResponse>> ImportTab(string server, string cluster, string tabId, [FromForm] IFormFile tabObjectFile, [FromQuery] string factory, [FromQuery] string productLine)
        {
            var connectionCredentials = GetConnectionCredentials(server, cluster);

            // The uploaded file and target tab id go to the import/export service, whose result is
            // wrapped by RenlarelResponse.
            var result = await _importExportService.ImportTab(
                connectionCredentials,
                factory,
                productLine,
                tabId,
                tabObjectFile
            );

            return RenlarelResponse(result);
        }
    }
}
