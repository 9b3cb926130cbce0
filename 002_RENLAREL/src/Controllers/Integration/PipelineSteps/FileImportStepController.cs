/*
 * Serves the HTTP endpoints of a file-import pipeline step under /api/PipelineStep/FileImportStep,
 * and also exposes the generic step actions it inherits from PipelineStepController. Each action
 * takes the posted step details. Actions that touch a database first turn the server and cluster
 * route values into connection credentials, then pass everything to IFileImportService. Most
 * actions turn any exception from the service into a 400 carrying the exception message. On
 * success they return 200, either with the service result or with no body.
 */
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using RENLAREL.Attributes.Authorize;
using RENLAREL.Models.Controllers;
using RENLAREL.Models.Integration;
using RENLAREL.Models.Integration.StepDetails;
using RENLAREL.Services;
using RENLAREL.Services.Integration.Pipelines;
using RENLAREL.Services.Integration.Pipelines.PipelineHandler;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RENLAREL.Controllers.Integration.PipelineSteps;

[Route("/api/PipelineStep/[controller]")]
public class FileImportStepController(
	IResponseService responseService,
	IPipelineService pipelineService,
	IPipelineStepService pipelineStepService,
    IPipelineHandler pipelineHandler,
    IFileImportService fileImportService) : PipelineStepController(responseService, pipelineService, pipelineStepService, pipelineHandler)
{
	private readonly IFileImportService _fileImportService = fileImportService;

	[HttpPost]
	[Route("test-connection")]
	public async Task<IActionResult> TestConnection([FromBody] JObject stepData)
	{
		var response = await _fileImportService.TestConnection(stepData);
		// The service signals failure by returning a payload and success by returning null, so a
		// non-null result becomes the 400 body. This action has no try block, so exceptions thrown
		// by the service are not converted into a 400 here.
		if (response != null)
		{
			return BadRequest(response);
		}

		return Ok();
	}

	[HttpPost]
	[Route("file-preview")]
	public async Task<IActionResult> GetFilePreview([FromBody] Models.Integration.StepDetails.FileImportStepDetails.FileImportStepDetails stepDetails)
	{
		try
		{
			var response = await _fileImportService.GetSelectedImportFilesPreview(stepDetails);
			return Ok(response);
		}
		catch (Exception ex)
		{
			return BadRequest(ex.Message);
		}
	}

	[HttpPost]
	[RequiresDesignerIntegrationRight]
	[Route("create-target-table/{server}/{cluster}")]
	public async Task<IActionResult> CreateTargetTable(string server, string cluster, [FromBody] Models.Integration.StepDetails.FileImportStepDetails.FileImportStepDetails stepDetails)
	{
		// Credentials are built before the try block, so an exception from
		// GetConnectionCredentials is not turned into a 400 by this action's catch.
		var connectionCredentials = GetConnectionCredentials(server, cluster);
		try
		{
			await _fileImportService.CreateTargetTable(connectionCredentials, stepDetails);
			return Ok();
		}
		catch (Exception ex)
		{
			return BadRequest(ex.Message);
		}
	}

	[HttpPost]
	[RequiresDesignerIntegrationRight]
	[Route("execute-sql-script/{server}/{cluster}")]
	public async Task<IActionResult> ExecuteSqlScript(string server, string cluster, [FromBody] ExecuteSqlScriptModel executeSqlScriptModel)
	{
		var connectionCredentials = GetConnectionCredentials(server, cluster);
		try
		{
			await _fileImportService.ExecuteSqlScript(connectionCredentials, executeSqlScriptModel);
			return Ok();
		}
		catch (Exception ex)
		{
			return BadRequest(ex.Message);
		}
	}

	[HttpPost]
	[RequiresDesignerIntegrationRight]
	[Route("target-table-exist/{server}/{cluster}")]
	public async Task<IActionResult> TargetTableExist(string server, string cluster, [FromBody] Models.Integration.StepDetails.FileImportStepDetails.FileImportStepDetails stepDetails)
	{
		var connectionCredentials = GetConnectionCredentials(server, cluster);
		try
		{
			// The boolean result is returned as the 200 body, so a missing table is reported as
			// false rather than as an error status.
			var exists = await _fileImportService.TargetTableExist(connectionCredentials, stepDetails);
			return Ok(exists);
		}
		catch (Exception ex)
		{
			return BadRequest(ex.Message);
		}
	}

	[HttpPost]
	[RequiresDesignerIntegrationRight]
	[Route("get-create-table-statement/{server}/{cluster}")]
	public async Task<IActionResult> GetCreateTableStatement(string server, string cluster, [FromBody] Models.Integration.StepDetails.FileImportStepDetails.FileImportStepDetails stepDetails)
	{
		var connectionCredentials = GetConnectionCredentials(server, cluster);
		try
		{
			var createTableStatement = await _fileImportService.GetCreateTableStatement(connectionCredentials, stepDetails);
			return Ok(createTableStatement);
		}
		catch (Exception ex)
		{
			return BadRequest(ex.Message);
		}
	}

	[HttpPost]
	[Route("get-initial-file-import-columns")]
	public async Task<IActionResult> GetInitialFileImportColumns([FromBody] Models.Integration.StepDetails.FileImportStepDetails.FileImportStepDetails stepDetails)
	{
		try
		{
			var response = await _fileImportService.GetInitialFileImportColumns(stepDetails);
			return Ok(response);
		}
		catch (Exception ex)
		{
			return BadRequest(ex.Message);
		}
	}

	[HttpPost]
	[RequiresDesignerIntegrationRight]
	[Route("get-target-table-data/{server}/{cluster}")]
	public async Task<ActionResult<RenlarelHttpResponse<IReadOnlyCollection<IDictionary<string, object>>>>> GetTargetTableData(string server, string cluster, [FromBody] Models.Integration.StepDetails.FileImportStepDetails.FileImportStepDetails stepDetails, CancellationToken cancellationToken)
	{
		var connectionCredentials = GetConnectionCredentials(server, cluster);
		// Unlike the other actions there is no catch here: the result and any failure state go
		// through RenlarelResponse. The request's cancellation token is passed on to the service.
		var response = await _fileImportService.GetTargetTableData(connectionCredentials, stepDetails, cancellationToken);
		return RenlarelResponse(response);
	}
}
