/*
 * Reads and writes pipeline records by running stored procedures through the cluster connector,
 * passing the caller's credentials to every call. Reads go through GetAndValidatePipelines, which
 * takes rows from GetPipelines (sorted by OrderOfDisplay, each with its schedule state set) and
 * then loads each pipeline's steps to set its validation state. Post, copy, move and delete each
 * run a single stored procedure and return its result as is.
 */
#nullable disable

using RENLAREL.Extensions;
using RENLAREL.Models;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Validators;

namespace RENLAREL.Services.Integration.Pipelines;

public class PipelineService : IPipelineService
{
	private readonly IClusterConnector _clusterConnector;
	private readonly IPipelineStepService _pipelineStepService;
	private readonly IPipelineScheduleService _pipelineScheduleService;

	public PipelineService(IClusterConnector clusterConnector, IPipelineStepService pipelineStepService, IPipelineScheduleService pipelineScheduleService)
	{
		_clusterConnector = clusterConnector;
		_pipelineStepService = pipelineStepService;
		_pipelineScheduleService = pipelineScheduleService;
	}

	public async Task<IReadOnlyCollection<Pipeline>> GetAllPipelines(ConnectionCredentials connectionCredentials)
	{
		var pipelines = await GetAndValidatePipelines(connectionCredentials).ToListAsync();
		return pipelines;
	}

	public async Task<Pipeline> GetPipeline(ConnectionCredentials connectionCredentials, string pipelineID)
	{
		// An empty id stops here because GetPipelines sends string.Empty for a missing id, the
		// same value GetAllPipelines sends, so passing it on would repeat the unfiltered call
		// rather than fetch one pipeline.
		if (string.IsNullOrEmpty(pipelineID))
		{
			return null;
		}

		var pipeline = await GetAndValidatePipelines(connectionCredentials, pipelineID).FirstOrDefaultAsync();
		return pipeline;
	}

	public async Task<ExecuteSqlCommandResult> PostPipeline(ConnectionCredentials connectionCredentials, Pipeline pipeline)
	{
		// A null PipelineID is sent as "*", and a one-element output parameter array goes with the
		// call.
		var executeSqlCommandResult = await _clusterConnector.ExecuteAsync(
			connectionCredentials,
			"system.spPOST_Pipeline",
			new
			{
				PipelineID = pipeline.PipelineID ?? "*",
				PipelineName = pipeline.PipelineName,
				PipelineDescription = pipeline.PipelineDescription,
				PipelineDescriptionIconColor = pipeline.PipelineDescriptionIconColor,
				OrderOfDisplay = pipeline.OrderOfDisplay,
				EmailNotificationCODE = pipeline.EmailNotificationCODE
			},
			new SqlCommandOutputParams[1]
		);
		return executeSqlCommandResult;
	}

	public async Task<ExecuteSqlCommandResult> CopyPipeline(ConnectionCredentials connectionCredentials, CopyPipelineModel model)
	{
		// A null target id is sent as "*" here, while MovePipeline passes its target id unchanged,
		// null included.
		var result = await _clusterConnector.ExecuteAsync(
			connectionCredentials,
			"system.spCOPY_Pipeline",
			new
			{
				SourcePipelineID = model.SourcePipelineID,
				TargetPipelineID = model.TargetPipelineID ?? "*"
			}
		);
		return result;
	}

	public async Task<ExecuteSqlCommandResult> MovePipeline(ConnectionCredentials connectionCredentials, MovePipelineModel model)
	{
		var result = await _clusterConnector.ExecuteAsync(
				connectionCredentials,
				"system.spMOVE_Pipeline",
				new
				{
					SourcePipelineID = model.SourcePipelineID,
					TargetPipelineID = model.TargetPipelineID
				}
			);
		return result;
	}

	public async Task<ExecuteSqlCommandResult> DeletePipeline(ConnectionCredentials connectionCredentials, string pipelineID)
	{
		var executeSqlCommandResult = await _clusterConnector.ExecuteAsync(
			connectionCredentials,
			"system.spDELETE_Pipeline",
			new
			{
				PipelineID = pipelineID
			}
		);
		return executeSqlCommandResult;
	}

	/// <summary>
	/// A null id becomes string.Empty for the procedure, and the rows are sorted by OrderOfDisplay
	/// after they are fetched.
	/// </summary>
	private async Task<GetStoredProcedureResult<IReadOnlyCollection<Pipeline>>> GetPipelines(ConnectionCredentials connectionCredentials, string pipelineID = null)
	{
		var pipelines = await _clusterConnector
			.GetCollection<Pipeline>(connectionCredentials, "system.spGET_Pipelines", new
			{
				PipelineID = pipelineID ?? string.Empty,
			})
			.OrderBy(p => p.OrderOfDisplay)
			.SelectAwait(async p =>
			{
				var x = await SetPipelineSchedulesState(connectionCredentials, p);
				return x;
			});
		return pipelines;
	}

	private async Task<Pipeline> SetPipelineSchedulesState(ConnectionCredentials connectionCredentials, Pipeline pipeline)
	{
		// All schedules are loaded again for each pipeline and then filtered in memory. With no
		// matching schedules the state is None, with one active among three it is Active, and with
		// all inactive it is Disabled.
		var schedules = await _pipelineScheduleService.GetAllSchedulesInDatabase(connectionCredentials);
		var pipelineSchedules = schedules.Where(s => s.PipelineID == pipeline.PipelineID).ToList();
		pipeline.SchedulesState = !pipelineSchedules.Any() ? SchedulesState.None : pipelineSchedules.Any(p => p.Active) ? SchedulesState.Active : SchedulesState.Disabled;
		return pipeline;
	}

	private async IAsyncEnumerable<Pipeline> GetAndValidatePipelines(ConnectionCredentials connectionCredentials, string pipelineID = null)
	{
		var pipelines = await GetPipelines(connectionCredentials, pipelineID).ToData();
		foreach (var pipeline in pipelines)
		{
			var steps = await _pipelineStepService.GetAllPipelineSteps(connectionCredentials, pipeline.PipelineID);
			// Only steps that are active yet fail their own validation count, so inactive steps
			// never make a pipeline invalid. If steps 4 and 7 fail, the message has two lines of
			// the form " - (4) name", and it is empty when the pipeline is valid.
			var inactiveSteps = steps.Where(step => step.Active && !step.ValidationState.IsValid);
			pipeline.ValidationState = new ValidationState
			{
				IsValid = !inactiveSteps.Any(),
				ErrorMessage = string.Join("\n", inactiveSteps.Select(step => $" - ({step.StepID}) {step.StepName}"))
			};
			// Yielding one pipeline at a time means that GetPipeline's FirstOrDefaultAsync stops
			// after the first pipeline, so no step lookups run for any later ones.
			yield return pipeline;
		}
	}
}
