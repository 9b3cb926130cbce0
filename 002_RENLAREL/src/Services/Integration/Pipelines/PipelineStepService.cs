/*
 * Manages a pipeline's steps through named stored procedures on the cluster connection: it reads,
 * creates, copies and deletes steps. Every read runs through a lazy stream that decrypts each
 * step's details and validates them with a validator picked from the step details. Saving a whole
 * step list first deletes the stored steps that are missing from the new list, then posts each
 * incoming step and reads it back by the ID the procedure returns. Step details are encrypted just
 * before they are written and decrypted just after they are read. While the pipeline is running,
 * any change to the order or set of step IDs is rejected before anything is written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FluentValidation;
using FluentValidation.Results;
using RENLAREL.Exceptions;
using RENLAREL.Extensions;
using RENLAREL.Helpers.JsonResolvers;
using RENLAREL.Models;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails;
using RENLAREL.Validators;
using RENLAREL.Validators.Integration;
using RENLAREL.Validators.Integration.StepDetails;

namespace RENLAREL.Services.Integration.Pipelines
{
	public class PipelineStepService : IPipelineStepService
	{
		private readonly IClusterConnector _clusterConnector;
		private readonly IPipelineValidationService _pipelineValidationService;
		private readonly IPipelineLogService _pipelineLogService;

		public PipelineStepService(IClusterConnector clusterConnector,
			IPipelineValidationService pipelineValidationService,
			IPipelineLogService pipelineLogService)
		{
			_clusterConnector = clusterConnector;
			_pipelineValidationService = pipelineValidationService;
			_pipelineLogService = pipelineLogService;
		}

		public async Task<List<PipelineStep>> GetAllPipelineSteps(
			ConnectionCredentials connectionCredentials, string pipelineID)
		{
			// Enumerating the stream is what runs the query and the validation, so every step is
			// decrypted and validated before the list is returned.
			List<PipelineStep> steps = await GetAndValidatePipelineSteps(connectionCredentials, pipelineID).ToListAsync();

			return steps;
		}

		public async Task<PipelineStep> GetPipelineStep(
			ConnectionCredentials connectionCredentials, string pipelineID, string stepID)
		{
			// A null or empty ID returns null without querying the database.
			if (string.IsNullOrEmpty(stepID))
			{
				return null;
			}

			PipelineStep step = await GetAndValidatePipelineSteps(
					connectionCredentials, pipelineID, stepID)
				.FirstOrDefaultAsync();

			return step;
		}

		public async Task<ExecuteSqlCommandResult> PostPipelineStep(
			ConnectionCredentials connectionCredentials, PipelineStep step)
		{
			// This changes the caller's step object in place, so the encrypted details stay on it
			// after the call.
			step.EncryptStepDetails();
			// A step with no ID is sent as "*"; the procedure returns the step's ID through the
			// OutputID parameter, and PostPipelineSteps reads that ID.
			ExecuteSqlCommandResult result = await _clusterConnector.ExecuteAsync(
				connectionCredentials, "system.spPOST_PipelineStep", new
				{
					step.PipelineID, StepID = step.StepID ?? "*",
					step.StepName, step.StepDescription, step.OrderOfExecution,
					step.StepDataSourceID, step.StepCompanyIDsJSON,
					StepDetailsJSON = GetStepDetailsForSupportedSteps(step), step.TimeExecutionLimit,
					step.Active, step.RunConditionCODE
				},
				new[] { SqlCommandOutputParams.OutputID });

			return result;
		}

		public async Task<List<PipelineStep>> PostPipelineSteps(
			ConnectionCredentials connectionCredentials,
			PipelineStep[] steps, string pipelineId)
		{
			// The running check and the stored list are both read before any write, so a rejected
			// change leaves the stored steps untouched.
			var newSteps = new List<PipelineStep>();
			bool isPipelineRunning = await _pipelineLogService.IsPipelineRunning(connectionCredentials, pipelineId);

			List<PipelineStep> originalSteps = await GetAllPipelineSteps(
				connectionCredentials, pipelineId);

			ValidateChangesForRunningPipeline(originalSteps, steps, isPipelineRunning);

			// IDs are compared ignoring case, so "Step1" and "STEP1" count as the same step; an
			// incoming step with a null ID matches no stored step.
			List<PipelineStep> toDelete = originalSteps
				.Where(originalStep => steps.All(step =>
					!string.Equals(step.StepID, originalStep.StepID, StringComparison.OrdinalIgnoreCase)))
				.ToList();

			if (toDelete.Count != 0)
			{
				foreach (var item in toDelete)
				{
					await DeletePipelineStep(connectionCredentials, pipelineId, item.StepID);
				}
			}

			// Steps are posted in array order, and each one is re-read, so the returned list holds
			// the decrypted and validated state as stored.
			foreach (var stepToPost in steps)
			{
				ExecuteSqlCommandResult initialResult = await PostPipelineStep(connectionCredentials, stepToPost);
				string stepID = initialResult.Output[SqlCommandOutputParams.OutputID];

				PipelineStep updatedStep = await GetPipelineStep(connectionCredentials, pipelineId, stepID);
				newSteps.Add(updatedStep);
			}

			return newSteps;
		}

		private async Task<ExecuteSqlCommandResult> DeletePipelineStep(
			ConnectionCredentials connectionCredentials, string pipelineID, string stepID)
		{
			ExecuteSqlCommandResult result = await _clusterConnector.ExecuteAsync(connectionCredentials,
				"system.spDELETE_PipelineStep", new { pipelineID, stepID });
			return result;
		}

		private async Task<GetStoredProcedureResult<IReadOnlyCollection<PipelineStep>>> GetPipelineSteps(
			ConnectionCredentials connectionCredentials, string pipelineID, string stepID = null)
		{
			// A null stepID is sent as an empty string, so the procedure never gets a null for
			// that parameter.
			GetStoredProcedureResult<IReadOnlyCollection<PipelineStep>> payload =
				await _clusterConnector.GetCollection<PipelineStep>(
					connectionCredentials,
					"system.spGET_PipelineSteps", new { pipelineID, stepID = stepID ?? string.Empty });

			return payload;
		}

		private async IAsyncEnumerable<PipelineStep> GetAndValidatePipelineSteps(
			ConnectionCredentials connectionCredentials, string pipelineID, string stepID = null)
		{
			// The validation payload is fetched once per enumeration and shared by every step's
			// validator.
			ValidationPayload validationPayload = await _pipelineValidationService.GetValidationPayload(connectionCredentials);

			IReadOnlyCollection<PipelineStep> steps =
				await GetPipelineSteps(connectionCredentials, pipelineID, stepID).ToData();

			foreach (PipelineStep step in steps)
			{
				step.DecryptStepDetails();
				var context = new ValidationContext<PipelineStep>(step);

				IValidator validator =
					StepValidatorResolver.ResolveStepValidator(step.StepDetails, validationPayload);

				ValidationResult result = await validator.ValidateAsync(context);
				// Validation failures do not stop the stream; each step carries its own result and
				// full error message.
				step.ValidationState = new()
				{
					IsValid = result.IsValid,
					ErrorMessage = result.GetFullMessage()
				};

				// Steps with unsupported details are marked unsupported and inactive on the
				// returned object.
				if (validator is NotSupportedStepValidator)
				{
					step.isSupported = false;
					step.Active = false;
				}

				yield return step;
			}
		}

		public async Task<ExecuteSqlCommandResult> CopyPipelineStep(ConnectionCredentials connectionCredentials, CopyPipelineStepModel copyPipelineStepModel)
		{
			ExecuteSqlCommandResult result = await _clusterConnector.ExecuteAsync(
				connectionCredentials,
				"system.spCOPY_PipelineStep",
				new
				{
					copyPipelineStepModel.SourcePipelineID,
					copyPipelineStepModel.SourceStepID,
					copyPipelineStepModel.TargetPipelineID,
					TargetStepID = "*"
				},
				new[] { SqlCommandOutputParams.OutputID }
			);

			return result;
		}

		private static string GetStepDetailsForSupportedSteps(PipelineStep step)
		{
			// Unsupported details send null instead of their JSON.
			return step.StepDetails is NotSupportedStepDetails ?
				null : step.StepDetailsJSON;
		}

		private static void ValidateChangesForRunningPipeline(
			List<PipelineStep> originalSteps, PipelineStep[] steps, bool isPipelineRunning)
		{
			// Both the count and the exact order of step IDs must match. For example, stored [A,
			// B] and incoming [B, A] have the same count but a different sequence, so a running
			// pipeline throws.
			bool noChanges = originalSteps.Count == steps.Length
				&& originalSteps.Select(x => x.StepID).SequenceEqual(steps.Select(x => x.StepID));

			bool stepsHaveBeenDeleted = originalSteps.Count < steps.Length;
			bool stepsHaveBeenAdded = originalSteps.Count > steps.Length;
			if (isPipelineRunning && (!noChanges || stepsHaveBeenDeleted || stepsHaveBeenAdded))
			{
				throw new RenlarelException("Process steps cannot be added, deleted or reordered while pipeline is in the process of execution. Pipeline execution must be stopped before major changes. If a pipeline can't be stopped manually it might be needed to restart the RENLAREL service.");
			}
		}
	}
}
