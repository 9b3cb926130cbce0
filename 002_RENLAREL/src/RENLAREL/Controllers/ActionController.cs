/*
 * ASP.NET Core controller that exposes HTTP endpoints for defining, inspecting and running actions
 * against a database chosen by the server and cluster route values. Each endpoint builds
 * connection credentials from those two values, hands the work to IActionService or
 * IImportExportService, and wraps the result with RenlarelResponse. The export endpoint is the one
 * exception and returns raw file content instead. Listing, logs, saving, copying, deleting,
 * import, export, list SQL testing and list SQL validation require the database administrator
 * right. Fetching action lists and data, validating cells, executing SQL and field lookups do not.
 * Requests share no state beyond the two injected services.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using RENLAREL.Attributes.Authorize;
using RENLAREL.Extensions;
using RENLAREL.Filters.Action;
using RENLAREL.Models;
using RENLAREL.Models.Controllers;
using RENLAREL.Models.ImportExport;
using RENLAREL.Models.Planning.PDT;
using RENLAREL.Services;

namespace RENLAREL.Controllers
{
	/// <summary>
	/// Declared on the class, so this filter applies to every endpoint below, including those added
	/// later.
	/// </summary>
	[PreventNullOrEmptyArguments]
	public class ActionController : RENLARELController
	{
		/// <summary>
		/// Handles all action operations except file export.
		/// </summary>
		private readonly IActionService _actionService;
		/// <summary>
		/// Used only by ExportActionsToFile.
		/// </summary>
		private readonly IImportExportService _importExportService;

		/// <summary>
		/// responseService is passed only to the base controller and is not kept here.
		/// </summary>
		public ActionController(IResponseService responseService, IActionService actionService, IImportExportService importExportService) : base(responseService)
		{
			_actionService = actionService;
			_importExportService = importExportService;
		}

		[HttpGet, Route("{server}/{cluster}")]
		[RequiresDatabaseAdministratorRight]
		public async Task<ActionResult<RenlarelHttpResponse<IReadOnlyCollection<Models.Action>>>> GetActions(string server, string cluster)
		{
			// Credentials are built fresh for every request from the route values and are never
			// cached on the controller.
			var fluentConnectionCredentials = GetConnectionCredentials(server, cluster);

			var getStoredProcedureResult = await _actionService.GetActions(fluentConnectionCredentials);
			// Validation runs on the fetched result and replaces it, so the client receives the
			// validated collection. It has to follow GetActions because it works on that result.
			getStoredProcedureResult = await _actionService.ValidateActions(getStoredProcedureResult);

			return RenlarelResponse(getStoredProcedureResult);
		}

		[HttpGet]
		[Route("{server}/{cluster}/logs")]
		[RequiresDatabaseAdministratorRight]
		public async Task<ActionResult<RenlarelHttpResponse<LogData<ActionLogEntry>>>> GetActionExecutionLogs(string server, string cluster, [FromQuery] int rowCount = 1000)
		{
			var fluentConnectionCredentials = GetConnectionCredentials(server, cluster);
			// ToData unwraps the service result into the log entries themselves, so all available
			// entries are loaded before any are trimmed.
			var actionExecutionHistoryLogResponse = await _actionService.GetActionExecutionLogs(fluentConnectionCredentials).ToData();

			// rowCount limits the list in memory after loading. With 5000 entries and the default
			// 1000, the first 1000 are returned in service order. A rowCount of zero or less
			// returns an empty list, and a value larger than the count returns everything.
			return RenlarelResponse(new LogData<ActionLogEntry>
			{
				LogEntries = actionExecutionHistoryLogResponse.Take(rowCount).ToList()
			});
		}

		[HttpPost]
		[Route("{server}/{cluster}/action-list")]
		public async Task<ActionResult<RenlarelHttpResponse<IReadOnlyCollection<SelectableAction>>>> FetchActionList(string server, string cluster, [FromBody] ActionContextPayload payload)
		{
			var connectionCredentials = GetConnectionCredentials(server, cluster);
			// The payload carries the context that the service uses to decide which actions to
			// list.
			var getStoredProcedureResult = await _actionService.FetchActionList(connectionCredentials, payload);

			return RenlarelResponse(getStoredProcedureResult);
		}

		[HttpPost]
		[Route("{server}/{cluster}/action-data")]
		public async Task<ActionResult<RenlarelHttpResponse<ExecuteActionData>>> FetchExecuteActionData(string server, string cluster, [FromBody] ExecuteActionModel executeAction)
		{
			var connectionCredentials = GetConnectionCredentials(server, cluster);
			// Unlike GetActions, this endpoint and the other execution endpoints have no
			// administrator requirement.
			var result = await _actionService.GetActionData(connectionCredentials, executeAction);

			return RenlarelResponse(result);
		}

		[HttpPost]
		[Route("{server}/{cluster}/cells/validate")]
		public async Task<ActionResult<RenlarelHttpResponse<List<PDTChangedCell>>>> ValidateCells(string server, string cluster, [FromBody] VerifyPDTAction pdtAction)
		{
			var connectionCredentials = GetConnectionCredentials(server, cluster);

			var verifiableCells = await _actionService.VerifyCells(connectionCredentials, pdtAction);

			// The sequence is materialised so that it matches the List type the endpoint declares.
			return RenlarelResponse(verifiableCells.ToList());
		}

		[HttpPost]
		[Route("{server}/{cluster}")]
		[RequiresDatabaseAdministratorRight]
		public async Task<ActionResult<RenlarelHttpResponse<string>>> PostAction(string server, string cluster, [FromBody] Models.Action action)
		{
			var fluentConnectionCredentials = GetConnectionCredentials(server, cluster);

			var postActionResult = await _actionService.PostAction(fluentConnectionCredentials, action);
			// The id is read from the OutputID output parameter of the save result. It is returned
			// as the payload alongside the result, so the client learns the id of the stored
			// action.
			var actionId = postActionResult.Output[SqlCommandOutputParams.OutputID];

			return RenlarelResponse(postActionResult, actionId);
		}

		[HttpPost]
		[Route("{server}/{cluster}/copy")]
		[RequiresDatabaseAdministratorRight]
		public async Task<ActionResult<RenlarelHttpResponse>> CopyAction(string server, string cluster, [FromBody] CopyActionModel model)
		{
			var fluentConnectionCredentials = GetConnectionCredentials(server, cluster);
			var copyActionResult = await _actionService.CopyAction(fluentConnectionCredentials, model);

			return RenlarelResponse(copyActionResult);
		}

		[HttpPatch]
		[Route("{server}/{cluster}/delete")]
		[RequiresDatabaseAdministratorRight]
		public async Task<ActionResult<RenlarelHttpResponse>> DeleteActions(string server, string cluster, [FromBody] IReadOnlyCollection<string> actionIds)
		{
			var fluentConnectionCredentials = GetConnectionCredentials(server, cluster);
			// The ids arrive in a PATCH body rather than a DELETE request, so a whole set can be
			// removed in one call.
			var deleteActionsResult = await _actionService.DeleteActions(fluentConnectionCredentials, actionIds);

			return RenlarelResponse(deleteActionsResult);
		}

		[HttpGet]
		[Route("{server}/{cluster}/export/{outputForSqlServer}")]
		[RequiresDatabaseAdministratorRight]
		public async Task<FileContentResult> ExportActionsToFile(string server, string cluster, ExportObjectFileTypes outputForSqlServer, [FromQuery] string actionIds)
		{
			var fluentConnectionCredentials = GetConnectionCredentials(server, cluster);
			// actionIds is passed on as a single raw query string, and any splitting into ids
			// happens in the service. The route value chooses the output file type.
			var fileContentResponse = await _importExportService.ExportActionsToFile(fluentConnectionCredentials, actionIds, outputForSqlServer);

			// The file is returned directly, without the RenlarelHttpResponse envelope that the
			// other endpoints use.
			return File(fileContentResponse.FileContents, fileContentResponse.ContentType);
		}

		[HttpPost]
		[Route("{server}/{cluster}/import")]
		[RequiresDatabaseAdministratorRight]
		public async Task<ActionResult<RenlarelHttpResponse>> ImportActionsFromJson(string server, string cluster, [FromBody] ImportActionModel importActionModel)
		{
			var connectionCredentials = GetConnectionCredentials(server, cluster);
			var importActionsResult = await _actionService.ImportActionsFromJson(connectionCredentials, importActionModel);

			return RenlarelResponse(importActionsResult);
		}

		[HttpPost]
		[Route("{server}/{cluster}/list-sql/test")]
		[RequiresDatabaseAdministratorRight]
		public async Task<ActionResult<RenlarelHttpResponse<DataSet>>> TestListSQL(string server, string cluster, [FromBody] ExecuteActionModel executeActionModel)
		{
			var connectionCredentials = GetConnectionCredentials(server, cluster);
			// This differs from ExecuteListSQL only in passing false and in requiring the
			// administrator right.
			var testListSqlSpResult = await _actionService.ExecuteListSql(connectionCredentials, executeActionModel, false);

			return RenlarelResponse(testListSqlSpResult);
		}

		[HttpPost]
		[Route("{server}/{cluster}/list-sql/execute")]
		public async Task<ActionResult<RenlarelHttpResponse<DataSet>>> ExecuteListSQL(string server, string cluster, [FromBody] ExecuteActionModel executeActionModel)
		{
			var connectionCredentials = GetConnectionCredentials(server, cluster);
			// Passing true is the only difference from the test endpoint above, and no
			// administrator right is needed here.
			var listSqlSpResult = await _actionService.ExecuteListSql(connectionCredentials, executeActionModel, true);

			return RenlarelResponse(listSqlSpResult);
		}

		[HttpPost]
		[Route("{server}/{cluster}/list-sql/validate")]
		[RequiresDatabaseAdministratorRight]
		public ActionResult<RenlarelHttpResponse<bool>> IsListSqlValid(string server, string cluster, [FromBody] Models.Action action)
		{
			var fluentConnectionCredentials = GetConnectionCredentials(server, cluster);
			// This check runs synchronously, so unlike its neighbours the method is not async.
			var isListSqlValid = _actionService.IsListSqlValid(fluentConnectionCredentials, action);

			return RenlarelResponse(isListSqlValid);
		}


		[HttpPost]
		[Route("{server}/{cluster}/action-sql/execute")]
		public async Task<ActionResult<RenlarelHttpResponse>> ExecuteActionSql(string server, string cluster, [FromBody] ExecuteActionModel executeActionModel)
		{
			var connectionCredentials = GetConnectionCredentials(server, cluster);
			// The service result is returned without a payload, so the client sees only the
			// outcome of the command.
			var executeSqlCommandResult = await _actionService.ExecuteAction(connectionCredentials, executeActionModel);

			return RenlarelResponse(executeSqlCommandResult);
		}

		[HttpGet]
		[Route("{server}/{cluster}/actions/{actionId}/field-list")]
		public async Task<ActionResult<RenlarelHttpResponse<IReadOnlyCollection<LayoutOption>>>> GetFieldList(string server, string cluster, string actionId)
		{
			var connectionCredentials = GetConnectionCredentials(server, cluster);
			// The action is looked up by its id from the route, in contrast to FetchFieldList,
			// which receives the whole model.
			var getStoredProcedureResult = await _actionService.GetFieldList(connectionCredentials, actionId);

			return RenlarelResponse(getStoredProcedureResult);
		}

		/// <summary>
		/// The reason this endpoint is POST instead of GET is because we are sending the full action model.
		/// </summary>
		[HttpPost]
		[Route("{server}/{cluster}/field-list")]
		public async Task<ActionResult<RenlarelHttpResponse<IReadOnlyCollection<LayoutOption>>>> FetchFieldList(string server, string cluster, [FromBody] Models.Action action)
		{
			var connectionCredentials = GetConnectionCredentials(server, cluster);
			var getStoredProcedureResult = await _actionService.FetchFieldList(connectionCredentials, action);

			return RenlarelResponse(getStoredProcedureResult);
		}

		[HttpPost]
		[Route("{server}/{cluster}/field-names")]
		public async Task<ActionResult<RenlarelHttpResponse<List<string>>>> FetchFieldNames(string server, string cluster, [FromBody] Models.Action action)
		{
			var connectionCredentials = GetConnectionCredentials(server, cluster);
			// This uses the same full action model as FetchFieldList but returns only field names.
			var getStoredProcedureResult = await _actionService.FetchFieldNames(connectionCredentials, action);

			// The names are materialised into a List to match the declared response type.
			return RenlarelResponse(getStoredProcedureResult.ToList());
		}
	}
}
