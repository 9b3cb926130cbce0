/*
 * Exposes HTTP endpoints for planning lists and their values on a given server and cluster,
 * guarded by planning read or write rights or, for import, a database administrator right. Every
 * action first passes the route's server and cluster to the base controller's
 * GetConnectionCredentials, then hands route ids or the request body to IListService or
 * IImportExportService and maps the outcome to a response. Most writes echo the submitted model
 * back, deletes answer 204, and copy and import wrap the service's ExecuteSqlCommandResult with
 * RenlarelResponse. The POST and PATCH list-value routes share SaveListValues, which turns any 401
 * status among the per-item results into a 400 reply.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using RENLAREL.Attributes.Authorize;
using RENLAREL.Extensions;
using RENLAREL.Filters.Action;
using RENLAREL.Models;
using RENLAREL.Models.Controllers;
using RENLAREL.Models.DatabaseSettings;
using RENLAREL.Models.ImportExport;
using RENLAREL.Models.Planning.Lists;
using RENLAREL.Models.Users;
using RENLAREL.Services;

namespace RENLAREL.Controllers.Planning
{
    [PreventNullOrEmptyArguments]
    public class ListsController : RENLARELController
    {
        private readonly IListService _listService;
        private readonly IImportExportService _importExportService;

        /// <summary>
        /// The response service goes to the base controller, which supplies RenlarelResponse for
        /// the copy and import actions.
        /// </summary>
        public ListsController(IResponseService responseService, IListService listService, IImportExportService importExportService)
            : base(responseService)
        {
            _listService = listService;
            _importExportService = importExportService;
        }
        
        /// <summary>
        /// Only this action needs the planning read right; every other list action needs the write
        /// right or, for import, the administrator right.
        /// </summary>
        [HttpGet]
        [RequiresPlanningReadRight(UserPlanningRights.CLUSTER)]
        [Route("{server}/{cluster}")]
        public async Task<IReadOnlyCollection<List>> GetLists(string server, string cluster)
        {
            var credentials = GetConnectionCredentials(server, cluster);
            var lists = await _listService.GetLists(credentials).ToData();
            return lists;
        }

        [HttpPost]
        [RequiresPlanningWriteRight(UserPlanningRights.CLUSTER)]
        [Route("{server}/{cluster}")]
        public async Task<IActionResult> PostList(string server, string cluster, [FromBody] List list)
        {
            var credentials = GetConnectionCredentials(server, cluster);
            // The reply is the list as it was received, not a value read back from the service.
            await _listService.UpdateList(credentials, list);
            return Ok(list);
        }

        [HttpPatch]
        [RequiresPlanningWriteRight(UserPlanningRights.CLUSTER)]
        [Route("{server}/{cluster}")]
        public async Task<ActionResult<IEnumerable<List>>> UpdateLists(string server, string cluster, IEnumerable<List> models)
        {
            var credentials = GetConnectionCredentials(server, cluster);
            // ToListAsync collects the whole sequence, so its updates are awaited before the
            // reply, but the collected results are dropped and the input models are returned
            // unchanged.
            await _listService.UpdateLists(credentials, models).ToListAsync();
            return Ok(models);
        }

        /// <summary>
        /// POST, PATCH, PUT and DELETE share the route template "{server}/{cluster}", so the HTTP
        /// verb alone selects between saving, updating, moving and deleting.
        /// </summary>
        [HttpPut]
        [RequiresPlanningWriteRight(UserPlanningRights.CLUSTER)]
        [Route("{server}/{cluster}")]
        public async Task<IActionResult> MoveList(string server, string cluster, [FromBody] MoveListModel moveListModel)
        {
            var credentials = GetConnectionCredentials(server, cluster);
            await _listService.MoveList(credentials, moveListModel);
            return Ok();
        }
        
        [HttpPost]
        [RequiresPlanningWriteRight(UserPlanningRights.CLUSTER)]
        [Route("{server}/{cluster}/copy")]
        public async Task<ActionResult<RenlarelHttpResponse>> CopyList(string server, string cluster, [FromBody] CopyModel copyModel)
        {
            var credentials = GetConnectionCredentials(server, cluster);
            
            // calls the service and returns the result as an ActionResult<RenlarelHttpResponse>
            ExecuteSqlCommandResult result = await _listService.CopyList(credentials, copyModel);
            
            return RenlarelResponse(result);
        }
        
        [HttpDelete]
        [RequiresPlanningWriteRight(UserPlanningRights.CLUSTER)]
        [Route("{server}/{cluster}")]
        public async Task<IActionResult> DeleteList(string server, string cluster, string listID)
        {
            var credentials = GetConnectionCredentials(server, cluster);
            await _listService.DeleteList(credentials, listID);
            // A successful delete answers 204 with no body.
            return NoContent();
        }

        /// <summary>
        /// Reading list values needs the write right, unlike GetLists, which needs only the read
        /// right.
        /// </summary>
        [HttpGet]
        [RequiresPlanningWriteRight(UserPlanningRights.CLUSTER)]
        [Route("{server}/{cluster}/list-values/{listID}")]
        public async Task<IReadOnlyCollection<ListValue>> GetListValues(string server, string cluster, string listID)
        {
            var credentials = GetConnectionCredentials(server, cluster);
            var listValues = await _listService.GetListValues(credentials, listID).ToData();
            return listValues;
        }

        [HttpPost]
        [RequiresPlanningWriteRight(UserPlanningRights.CLUSTER)]
        [Route("{server}/{cluster}/list-value")]
        public async Task<IActionResult> PostListValue(string server, string cluster, [FromBody] ListValue listValue)
        {
            var credentials = GetConnectionCredentials(server, cluster);
            await _listService.UpdateListValue(credentials, listValue);
            return Ok(listValue);
        }

        [HttpPost]
        [RequiresPlanningWriteRight(UserPlanningRights.CLUSTER)]
        [Route("{server}/{cluster}/list-values")]
        public async Task<IActionResult> PostListValues(string server, string cluster,
            IEnumerable<ListValue> models)
        {
            // POST and PATCH of list values both go through SaveListValues, so the two verbs
            // behave identically.
            var result = await this.SaveListValues(server, cluster, models);
            return result;
        }
        

        [HttpPatch]
        [RequiresPlanningWriteRight(UserPlanningRights.CLUSTER)]
        [Route("{server}/{cluster}/list-values")]
        public async Task<IActionResult> UpdateListValues(string server, string cluster,
            IEnumerable<ListValue> models)
        {
            var result = await this.SaveListValues(server, cluster, models);
            return result;
        }

        [HttpDelete]
        [RequiresPlanningWriteRight(UserPlanningRights.CLUSTER)]
        [Route("{server}/{cluster}/list-values/{listValueKey}")]
        public async Task<IActionResult> DeleteListValue(string server, string cluster, int listValueKey)
        {
            var credentials = GetConnectionCredentials(server, cluster);
            await _listService.DeleteListValue(credentials, listValueKey);
            return NoContent();
        }

        [HttpGet]
        [RequiresPlanningWriteRight(UserPlanningRights.CLUSTER)]
        [Route("{server}/{cluster}/{listId}/export/{outputForSqlServer}")]
        public async Task<FileContentResult> ExportList(string server, string cluster, string listId, ExportObjectFileTypes outputForSqlServer)
        {
            var credentials = GetConnectionCredentials(server, cluster);            
            var export = await _importExportService.ExportList(credentials, listId, outputForSqlServer);
            
            // No download file name is given, so the reply carries only the bytes and the content
            // type from the export.
            return File(export.FileContents, export.ContentType);
        }

        [HttpPost]
        [RequiresDatabaseAdministratorRight]
        [RequestSizeLimit(100 * 1024 * 1024)] // 100 Mb 
        [Route("{server}/{cluster}/{listId}/import")]
        public async Task<ActionResult<RenlarelHttpResponse>> ImportList(string server, string cluster, string listId, [FromForm]IFormFile objectFile)
        {
            var credentials = GetConnectionCredentials(server, cluster);
            
            // calls the service and returns the result as an ActionResult<RenlarelHttpResponse>
            ExecuteSqlCommandResult result = await _importExportService.ImportList(credentials, listId, objectFile);
            
            return RenlarelResponse(result);
        }

        /// <summary>
        /// Shared body of PostListValues and UpdateListValues: it saves every value in one call and
        /// inspects each per-item status.
        /// </summary>
        private async Task<IActionResult> SaveListValues(string server, string cluster, IEnumerable<ListValue> models)
        {
            var credentials = GetConnectionCredentials(server, cluster);
            // ToListAsync collects every result, so each value has been processed before any
            // status is checked.
            var results = await _listService.UpdateListValues(credentials, models).ToListAsync();
            // A single result with status 401 is enough; for example, three values with statuses
            // 200, 401 and 200 produce the error reply.
            var anyBadRequest = results.Any(result => result.StatusCode == 401);
            
            // A 401 from the service becomes a 400 with a fixed message, while otherwise the
            // submitted models are echoed back with 200.
            return anyBadRequest
                ? BadRequest("It is not possible to change a value to the already existing one.")
                : Ok(models);
        }
    }
}
