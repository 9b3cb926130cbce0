/*
 * Acts as the base controller for pipeline steps: it lists, saves, copies and test-runs the steps
 * of a pipeline. Derived step controllers reuse its protected services and inherit these actions.
 * Each action first resolves connection credentials from the server and cluster route values, then
 * delegates to IPipelineStepService, IPipelineService or IPipelineHandler.
 */
using Microsoft.AspNetCore.Mvc;
using RENLAREL.Attributes.Authorize;
using RENLAREL.Filters.Action;
using RENLAREL.Models;
using RENLAREL.Models.Controllers;
using RENLAREL.Models.Integration;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Services;
using RENLAREL.Services.Integration.Pipelines;
using RENLAREL.Services.Integration.Pipelines.PipelineHandler;
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RENLAREL.Controllers.Integration.PipelineSteps;

[PreventNullOrEmptyArguments]
public class PipelineStepController(
	IResponseService responseService,
	IPipelineService pipelineService,
	IPipelineStepService pipelineStepService,
    IPipelineHandler pipelineHandler) : RENLARELController(responseService)
{
	/// <summary>
	/// These fields are protected so derived step controllers can call the same services without
	/// injecting them again.
	/// </summary>
	protected readonly IPipelineService _pipelineService = pipelineService;
	protected readonly IPipelineStepService _pipelineStepService = pipelineStepService;
    protected readonly IPipelineHandler _pipelineHandler = pipelineHandler;

    [HttpGet]
	[RequiresDesignerIntegrationRight]
	[Route("{server}/{cluster}/{pipelineId}")]
	public async Task<ActionResult<RenlarelHttpResponse<List<PipelineStep>>>> GetStepsOfPipeline(string server, string cluster, string pipelineId)
	{
		var connectionCredentials = GetConnectionCredentials(server, cluster);
		var steps = await _pipelineStepService.GetAllPipelineSteps(connectionCredentials, pipelineId);
		return RenlarelResponse(steps);
	}

	[HttpPost]
	[RequiresDesignerIntegrationRight]
	[Route("{server}/{cluster}/{pipelineId}")]
	public async Task<ActionResult<RenlarelHttpResponse<List<PipelineStep>>>> PostPipelineSteps(string server, string cluster, [FromBody] PipelineStep[] steps, string pipelineId)
	{
		var connectionCredentials = GetConnectionCredentials(server, cluster);
		var pipeline = await _pipelineService.GetPipeline(connectionCredentials, pipelineId);
		// The pipeline is checked first, so steps are never posted for a pipeline id that
		// GetPipeline does not find; that case returns 400 before any step is written.
		if (pipeline == null)
		{
			return BadRequest("Selected process pipeline does not exist.");
		}

		var result = await _pipelineStepService.PostPipelineSteps(connectionCredentials, steps, pipelineId);
		return RenlarelResponse(result);
	}

	[HttpPost]
	[RequiresDesignerIntegrationRight]
	[Route("{server}/{cluster}/copy")]
	public async Task<ActionResult<RenlarelHttpResponse<PipelineStep>>> CopyPipelineStep(string server, string cluster, [FromBody] CopyPipelineStepModel copyPipelineStepModel)
	{
		var connectionCredentials = GetConnectionCredentials(server, cluster);
		var result = await _pipelineStepService.CopyPipelineStep(connectionCredentials, copyPipelineStepModel);
		// The copy command reports the new step's id in its output parameters. The step is then
		// reloaded from the target pipeline, and the response carries both the command result and
		// that step.
		string stepId = result.Output[SqlCommandOutputParams.OutputID];
		var pipelineStep = await _pipelineStepService.GetPipelineStep(connectionCredentials, copyPipelineStepModel.TargetPipelineID, stepId);
		return RenlarelResponse(result, pipelineStep);
	}

	[HttpPost]
	[RequiresDesignerIntegrationRight]
	[Route("{server}/{cluster}/test")]
	public async Task<IActionResult> TestStep(string server, string cluster, [FromBody] PipelineStep step)
	{
		var connectionCredentials = GetConnectionCredentials(server, cluster);
		try
		{
			var result = await _pipelineHandler.TestStep(connectionCredentials, step);
			// Only the exact status string Success counts as passing; any other value returns the
			// result's ErrorMessage as a 400.
			if (result.ExecutionStatus != "Success")
			{
				return BadRequest(result.ErrorMessage);
			}

			return Ok();
		}
		catch (Exception ex)
		{
			// Exceptions are logged and returned as a 400, with the exception message appended to
			// a fixed prefix.
			Log.Error("Error in method TestStep(): {Message}", ex.Message);
			return BadRequest("An error appeared when trying to test the process: " + ex.Message);
		}
	}
}
