/*
 * Exposes HTTP endpoints that read and change modules and their content items on a database picked
 * by the server and cluster route values. They also fetch and import modules from a content
 * server, import a module from JSON and export a module as a file. Each action turns server and
 * cluster into connection credentials through the inherited GetConnectionCredentials and hands
 * them, with the request data, to the module service. Only the export goes to the import/export
 * service instead. Results reach the client as a raw body, through RenlarelResponse, or as a bare
 * status code. Edits that change an ID call a rename first and then the save, and the controller
 * keeps no state beyond its two injected services.
 */
using Microsoft.AspNetCore.Mvc;
using RENLAREL.Attributes;
using RENLAREL.Attributes.Authorize;
using RENLAREL.Filters.Action;
using RENLAREL.Models;
using RENLAREL.Models.Controllers;
using RENLAREL.Models.ImportExport;
using RENLAREL.Models.Modules;
using RENLAREL.Models.Modules.ContentServer;
using RENLAREL.Services;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RENLAREL.Controllers.DatabaseSettings
{
    [PreventNullOrEmptyArguments]
    public class ModuleManagementController : RENLARELController
    {
        /// <summary>
        /// Handles every module and module-content operation here; every action except ExportModule
        /// goes through it.
        /// </summary>
        private readonly IModuleService _moduleService;
        /// <summary>
        /// Used only by ExportModule to build the exported file.
        /// </summary>
        private readonly IImportExportService _importExportService;

        /// <summary>
        /// Only responseService goes to the base controller; the other two services are kept in
        /// fields for the actions.
        /// </summary>
        public ModuleManagementController(IResponseService responseService, IModuleService moduleService, IImportExportService importExportService) : base(responseService)
        {
            _moduleService = moduleService;
            _importExportService = importExportService;
        }

        /// <summary>
        /// The service's nodes are returned unwrapped, so they serialize straight into the response
        /// body rather than passing through RenlarelResponse.
        /// </summary>
        [HttpGet]
        [RequiresDatabaseAdministratorRight]
        [Route("{server}/{cluster}/tree")]
        public async Task<IEnumerable<ModuleTreeViewNode>> GetTreeView(string server, string cluster)
        {
            ConnectionCredentials credentials = GetConnectionCredentials(server, cluster);
            IEnumerable<ModuleTreeViewNode> nodes = await _moduleService.GetModuleTreeViewNodes(credentials);

            return nodes;
        }

        /// <summary>
        /// POST rather than GET because the module ID travels in the JSON body; the
        /// stored-procedure result is handed to RenlarelResponse to build the reply.
        /// </summary>
        [HttpPost]
        [RequiresDatabaseAdministratorRight]
        [Route("{server}/{cluster}/module")]
        public async Task<ActionResult<RenlarelHttpResponse<Module>>> GetModule(string server, string cluster, [FromBody] GetModule getModule)
        {
            ConnectionCredentials credentials = GetConnectionCredentials(server, cluster);
            GetStoredProcedureResult<Module> result = await _moduleService.GetModule(credentials, getModule.ModuleID);

            return RenlarelResponse(result);
        }

        [HttpGet]
        [RequiresDatabaseAdministratorRight]
        [Route("{server}/{cluster}/modules/{sourceSystem}/{sourceType}")]
        public async Task<IActionResult> GetModulesOfSourceSystem(string server, string cluster, string sourceSystem, string sourceType)
        {
            ConnectionCredentials credentials = GetConnectionCredentials(server, cluster);
            List<Module> result = await _moduleService.GetModules(credentials, sourceSystem, sourceType);

            // A null list is treated as the service failing and becomes a 400 with a fixed
            // message; an empty list is a valid answer and is returned as 200 with an empty JSON
            // array.
            if (result == null)
            {
                return BadRequest("Error retrieving the matching solutions for the source system.");
            }

            return Ok(result);
        }

        [HttpGet]
        [RequiresDatabaseAdministratorRight]
        [Route("{server}/{cluster}/modules/installed")]
        public async Task<IActionResult> GetInstalledModules(string server, string cluster)
        {
            ConnectionCredentials credentials = GetConnectionCredentials(server, cluster);
            List<Module> result = await _moduleService.GetInstalledModules(credentials);

            // Same rule as above: null gives 400, while any list, even an empty one, gives 200.
            if (result == null)
            {
                return BadRequest("Error retrieving the matching solutions.");
            }

            return Ok(result);
        }

        /// <summary>
        /// Guarded by the designer integration right instead of the database administrator right
        /// that most other actions here require.
        /// </summary>
        [HttpGet]
        [RequiresDesignerIntegrationRight]
        [Route("{server}/{cluster}/modules/data-providing")]
        public async Task<IActionResult> GetModulesForDataProviding(string server, string cluster)
        {
            ConnectionCredentials credentials = GetConnectionCredentials(server, cluster);
            List<Module> result = await _moduleService.GetModulesForDataProviding(credentials);

            // Null means failure and becomes a 400; an empty list still returns 200.
            if (result == null)
            {
                return BadRequest("Error retrieving the matching solutions.");
            }

            return Ok(result);
        }

        /// <summary>
        /// The route has no server or cluster segment, so no connection credentials are built; lang
        /// is passed straight to the service and whatever it returns is sent back with 200.
        /// </summary>
        [HttpGet]
        [Route("content-server/modules/{lang}")]
        public async Task<IActionResult> GetModulesFromContentServer(string lang)
        {
            var result = await _moduleService.FetchModulesFromContentServer(lang);
            return Ok(result);
        }

        /// <summary>
        /// PATCH that imports the modules described in the body, in the given language, into the
        /// target database, and answers 204 with no body once the service call completes.
        /// </summary>
        [HttpPatch]
        [RequiresDatabaseAdministratorRight]
        [Route("{server}/{cluster}/content-server/modules/import/{lang}")]
        public async Task<IActionResult> ImportModulesFromContentServer(string server, string cluster, string lang, [FromBody] ImportModules importModules)
        {
            ConnectionCredentials credentials = GetConnectionCredentials(server, cluster);
            await _moduleService.ImportModulesFromContentServer(credentials, importModules, lang);
            return NoContent();
        }

        /// <summary>
        /// A single ImportJsonModule from the body goes to the service; the reply is 204 on
        /// completion, and any exception from the service leaves the action unhandled here.
        /// </summary>
        [HttpPost]
        [RequiresDatabaseAdministratorRight]
        [Route("{server}/{cluster}/modules/import")]
        public async Task<IActionResult> ImportModuleFromJson(string server, string cluster, [FromBody] ImportJsonModule importModule)
        {
            ConnectionCredentials credentials = GetConnectionCredentials(server, cluster);
            await _moduleService.ImportModulesFromJson(credentials, importModule);
            return NoContent();
        }

        /// <summary>
        /// Only the bytes and content type are copied from the service's FileContentResult into a
        /// new one, so a download file name set on the service result is not carried over.
        /// </summary>
        [HttpGet]
        [RequiresDatabaseAdministratorRight]
        [Route("{server}/{cluster}/modules/{moduleId}/export/{outputForSqlServer}")]
        public async Task<FileContentResult> ExportModule(string server, string cluster, string moduleId, ExportObjectFileTypes outputForSqlServer)
        {
            ConnectionCredentials credentials = GetConnectionCredentials(server, cluster);
            FileContentResult result = await _importExportService.ExportModule(credentials, moduleId);

            return File(result.FileContents, result.ContentType);
        }

        [HttpPost]
        [RequiresDatabaseAdministratorRight]
        [Route("{server}/{cluster}/module/update")]
        public async Task<ActionResult<RenlarelHttpResponse>> PostModule(string server, string cluster, [FromBody] Module module)
        {
            ConnectionCredentials credentials = GetConnectionCredentials(server, cluster);

            // The rename runs only when OriginalModuleID is non-blank and differs from ModuleID
            // under case-sensitive string.Equals. For example, original "Sales" with ModuleID
            // "SalesV2" renames first, and "Sales" with "sales" renames too. An original that is
            // null, empty or whitespace, or one equal to ModuleID, skips straight to the save.
            if (!string.IsNullOrWhiteSpace(module.OriginalModuleID) && !module.OriginalModuleID.Equals(module.ModuleID))
            {
                await _moduleService.RenameModule(credentials, module.OriginalModuleID, module.ModuleID);
            }

            // Awaited after the rename, so the save is issued only once the rename call has
            // returned; only this save result reaches the client.
            ExecuteSqlCommandResult result = await _moduleService.PostModule(credentials, module);

            return RenlarelResponse(result);
        }

        [HttpPost]
        [RequiresDatabaseAdministratorRight]
        [Route("{server}/{cluster}/module/copy")]
        public async Task<IActionResult> CopyModule(string server, string cluster, [FromBody] CopyModule copyModule)
        {
            ConnectionCredentials credentials = GetConnectionCredentials(server, cluster);
            await _moduleService.CopyModule(credentials, copyModule);

            return Ok();
        }

        /// <summary>
        /// Activate and deactivate share the ActivateModule body type and differ only in which
        /// service method they call.
        /// </summary>
        [HttpPost]
        [RequiresDatabaseAdministratorRight]
        [Route("{server}/{cluster}/module/activate")]
        public async Task<IActionResult> ActivateModule(string server, string cluster, [FromBody] ActivateModule activateModule)
        {
            ConnectionCredentials credentials = GetConnectionCredentials(server, cluster);
            await _moduleService.ActivateModule(credentials, activateModule);
            return Ok();
        }

        [HttpPost]
        [RequiresDatabaseAdministratorRight]
        [Route("{server}/{cluster}/module/deactivate")]
        public async Task<IActionResult> DeactivateModule(string server, string cluster, [FromBody] ActivateModule deactivateModule)
        {
            ConnectionCredentials credentials = GetConnectionCredentials(server, cluster);
            await _moduleService.DeactivateModule(credentials, deactivateModule);
            return Ok();
        }

        /// <summary>
        /// moduleId is not in the route template, so it is bound from outside the route, for
        /// example the query string as in module/delete?moduleId=X.
        /// </summary>
        [HttpDelete]
        [RequiresDatabaseAdministratorRight]
        [Route("{server}/{cluster}/module/delete")]
        public async Task<IActionResult> DeleteModule(string server, string cluster, string moduleId)
        {
            ConnectionCredentials credentials = GetConnectionCredentials(server, cluster);
            await _moduleService.DeleteModule(credentials, moduleId);
            return NoContent();
        }

        /// <summary>
        /// Both ModuleID and ContentID from the body are passed to the service to select the
        /// content item.
        /// </summary>
        [HttpPost]
        [RequiresDatabaseAdministratorRight]
        [Route("{server}/{cluster}/module-content")]
        public async Task<ActionResult<RenlarelHttpResponse<ModuleContent>>> GetModuleContent(string server, string cluster, [FromBody] GetModuleContent getModuleContent)
        {
            ConnectionCredentials credentials = GetConnectionCredentials(server, cluster);
            GetStoredProcedureResult<ModuleContent> result = await _moduleService.GetModuleContent(credentials, getModuleContent.ModuleID, getModuleContent.ContentID);

            return RenlarelResponse(result);
        }

        [HttpPost]
        [RequiresDatabaseAdministratorRight]
        [Route("{server}/{cluster}/module-content/update")]
        public async Task<ActionResult<RenlarelHttpResponse>> PostModuleContent(string server, string cluster, [FromBody] ModuleContent moduleContent)
        {
            ConnectionCredentials credentials = GetConnectionCredentials(server, cluster);
            ExecuteSqlCommandResult result = await _moduleService.PostModuleContent(credentials, moduleContent);

            return RenlarelResponse(result);
        }

        [HttpPost]
        [RequiresDatabaseAdministratorRight]
        [Route("{server}/{cluster}/module-content/edit")]
        public async Task<ActionResult<RenlarelHttpResponse>> EditModuleContent(string server, string cluster, [FromBody] EditModuleContent editModuleContent)
        {
            ConnectionCredentials credentials = GetConnectionCredentials(server, cluster);

            // Rename runs only when the body's SourceContentID differs, case-sensitively, from the
            // new ContentID. The whole EditModuleContent is passed, so the service receives both
            // old and new IDs. The content is then saved with the same PostModuleContent call used
            // by the update route.
            if (!editModuleContent.SourceContentID.Equals(editModuleContent.ModuleContent.ContentID))
            {
                await _moduleService.RenameModuleContent(credentials, editModuleContent);
            }

            // Runs whether or not a rename happened; its result, not the rename's, is what the
            // client sees.
            ExecuteSqlCommandResult result = await _moduleService.PostModuleContent(credentials, editModuleContent.ModuleContent);

            return RenlarelResponse(result);
        }

        [HttpPost]
        [RequiresDatabaseAdministratorRight]
        [Route("{server}/{cluster}/module-content/reorder")]
        public async Task<ActionResult<RenlarelHttpResponse>> ReorderModuleContent(string server, string cluster, [FromBody] ModuleContent moduleContent)
        {
            ConnectionCredentials credentials = GetConnectionCredentials(server, cluster);
            // Uses the same ModuleContent body as update, but the service's reorder method instead
            // of the save.
            ExecuteSqlCommandResult result = await _moduleService.ReorderModuleContent(credentials, moduleContent);

            return RenlarelResponse(result);
        }

        [HttpPost]
        [RequiresDatabaseAdministratorRight]
        [Route("{server}/{cluster}/module-content/commit")]
        public async Task<ActionResult<RenlarelHttpResponse>> CommitModuleContent(string server, string cluster, [FromBody] ModuleContent moduleContent)
        {
            ConnectionCredentials credentials = GetConnectionCredentials(server, cluster);
            // Goes to CommitModuleContentVersion rather than PostModuleContent; the result is
            // returned the same way as a save.
            ExecuteSqlCommandResult result = await _moduleService.CommitModuleContentVersion(credentials, moduleContent);

            return RenlarelResponse(result);
        }

        /// <summary>
        /// Reuses the GetModuleContent body type; the versions come back as a read-only collection
        /// wrapped by RenlarelResponse.
        /// </summary>
        [HttpPost]
        [RequiresDatabaseAdministratorRight]
        [Route("{server}/{cluster}/module-content/history")]
        public async Task<ActionResult<RenlarelHttpResponse<IReadOnlyCollection<ModuleContentVersion>>>> GetContentHistory(string server, string cluster, [FromBody] GetModuleContent getModuleContent)
        {
            ConnectionCredentials credentials = GetConnectionCredentials(server, cluster);
            GetStoredProcedureResult<IReadOnlyCollection<ModuleContentVersion>> result = await _moduleService.GetContentHistory(credentials, getModuleContent.ModuleID, getModuleContent.ContentID);

            return RenlarelResponse(result);
        }

        [HttpPost]
        [RequiresDatabaseAdministratorRight]
        [Route("{server}/{cluster}/module-content/copy")]
        public async Task<IActionResult> CopyModuleContent(string server, string cluster, [FromBody] CopyModuleContent copyModuleContent)
        {
            ConnectionCredentials credentials = GetConnectionCredentials(server, cluster);
            await _moduleService.CopyModuleContent(credentials, copyModuleContent);

            return Ok();
        }

        /// <summary>
        /// As in DeleteModule, moduleId and contentId come from outside the route; answers 204
        /// after the service call.
        /// </summary>
        [HttpDelete]
        [RequiresDatabaseAdministratorRight]
        [Route("{server}/{cluster}/module-content/delete")]
        public async Task<IActionResult> DeleteModuleContent(string server, string cluster, string moduleId, string contentId)
        {
            ConnectionCredentials credentials = GetConnectionCredentials(server, cluster);
            await _moduleService.DeleteModuleContent(credentials, moduleId, contentId);

            return NoContent();
        }
    }
}
