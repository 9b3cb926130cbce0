/*
 * Provides shared state and logging for services that run or test one pipeline step whose details
 * are of type T. StartStep and TestStep copy the step, credentials, cancellation source and user
 * timeout into protected fields, so an instance holds the state of one run at a time. Derived
 * classes are expected to call these methods first and then read the fields. Log helpers tag each
 * message with the stored execution ID and step, and the cancellation check also asks the database
 * whether a stop was requested.
 */
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using RENLAREL.Helpers.JsonResolvers;
using RENLAREL.Models;
using RENLAREL.Models.Integration.Pipelines;
using System.Threading.Tasks;
using RENLAREL.Models.Integration.StepDetails;
using System.Threading;

namespace RENLAREL.Services.Integration.Pipelines;

public class PipelineStepServiceBase<T>: IProcessService where T:IStepDetails
{
	private readonly IPipelineLogService _pipelineLogService;
	private readonly IPipelineStepLogService _pipelineStepLogService;
	private readonly IUserPreferenceService _userPreferenceService;

	protected string _executionID;
	protected PipelineStep _step;
	protected T _stepDetails;
	protected ConnectionCredentials _connectionCredentials;
	protected int _executionTimeoutInSec;
	protected CancellationTokenSource _cancellationTokenSource;

	protected PipelineStepServiceBase(IPipelineLogService pipelineLogService,
		IPipelineStepLogService pipelineStepLogService,
		IUserPreferenceService userPreferenceService)
	{
		_pipelineLogService = pipelineLogService;
		_pipelineStepLogService = pipelineStepLogService;
		_userPreferenceService = userPreferenceService;
	}

	public virtual async Task<PipelineExecutionResult> StartStep(PipelineStep step, ConnectionCredentials connectionCredentials,
		string executionID, CancellationTokenSource cancellationTokenSource)
	{
		_step = step;
		// The cast throws if the step's details are not of type T.
		_stepDetails = (T)step.StepDetails;
		_executionID = executionID;
		_cancellationTokenSource = cancellationTokenSource;
		_connectionCredentials = connectionCredentials;
		// The timeout is loaded before logging, so derived steps can read it once this method
		// returns.
		_executionTimeoutInSec = await _userPreferenceService.GetIntegrationTimeoutInSeconds(_connectionCredentials);
		await LogStepConfiguration();

		return new PipelineExecutionResult();
	}

	public virtual async Task<PipelineExecutionResult> TestStep(ConnectionCredentials connectionCredentials,
		PipelineStep step, CancellationTokenSource cancellationTokenSource)
	{
		_step = step;
		// Unlike StartStep, this leaves the execution ID unchanged and does not log the
		// configuration.
		_stepDetails = (T)step.StepDetails;
		_connectionCredentials = connectionCredentials;
		_cancellationTokenSource = cancellationTokenSource;
		_executionTimeoutInSec = await _userPreferenceService.GetIntegrationTimeoutInSeconds(_connectionCredentials);

		return new PipelineExecutionResult
		{
			ExecutionStatus = "Success"
		};
	}

	protected async Task PostPipelineStepLog(SqlInfoMessageEventArgs e)
	{
		// A null message is passed here, so only the SQL info event supplies the log content.
		var model = new PostPipelineStepLogMessageModel(_executionID, _step, null);
		await _pipelineStepLogService.PostPipelineStepLog(_connectionCredentials, model, e);
	}

	protected async Task<ExecuteSqlCommandResult> PostPipelineStepLog(
		string message, PipelineStepLogLevel? logLevel = PipelineStepLogLevel.INFO)
	{
		var model = new PostPipelineStepLogMessageModel(_executionID, _step, message);

		ExecuteSqlCommandResult result = await _pipelineStepLogService.PostPipelineStepLog(_connectionCredentials, model, logLevel);
		return result;
	}

	protected async Task<ExecuteSqlCommandResult> PostPipelineStepLog(
		string message, int dbStatusCode)
	{
		var model = new PostPipelineStepLogMessageModel(_executionID, _step, message);
		ExecuteSqlCommandResult result = await _pipelineStepLogService.PostPipelineStepLog(_connectionCredentials, model, dbStatusCode);

		return result;
	}

	protected async Task<ExecuteSqlCommandResult> PostPipelineStepLog(
		string message, string jobStatusCode)
	{
		var model = new PostPipelineStepLogMessageModel(_executionID, _step, message);
		ExecuteSqlCommandResult result = await _pipelineStepLogService.PostPipelineStepLog(_connectionCredentials, model, jobStatusCode);

		return result;
	}

	protected async Task ThrowIfCancellationRequested()
	{
		// Without a token source, the stop check is skipped, including the database query.
		if (_cancellationTokenSource is null)
		{
			return;
		}

		// The database is queried only when no cancellation has been requested yet; a stop request
		// found there cancels the shared source, which also cancels other holders of that source.
		if (!_cancellationTokenSource.IsCancellationRequested &&
			await _pipelineLogService.CheckIfStopRequested(_connectionCredentials, _executionID))
		{
			_cancellationTokenSource.Cancel();
		}

		// Throws OperationCanceledException whenever the source is cancelled, whether locally or
		// through the database check.
		_cancellationTokenSource.Token.ThrowIfCancellationRequested();
	}

	private async Task LogStepConfiguration()
	{
		// These step properties are left out of the logged JSON.
		var ignoreFieldsStepDetails = new[] {
		nameof(PipelineStep.StepDetailsJSON),
		nameof(PipelineStep.StepCompanyIDsJSON),
		nameof(PipelineStep.HandleID),
		nameof(PipelineStep.ValidationState),
		nameof(PipelineStep.isSupported),
		nameof(PipelineStep.RunCondition),
		nameof(PipelineStep.RunConditionCODE),
		};

		var resolver = new IgnorePropertiesResolver(ignoreFieldsStepDetails);
		var stepDetails = JsonConvert.SerializeObject(_step, new JsonSerializerSettings()
		{
			ContractResolver = resolver,
			Formatting = Formatting.Indented
		});

		// The configuration is logged at DEBUG level rather than the default INFO.
		await PostPipelineStepLog($"Step configuration:\n\n{stepDetails}", PipelineStepLogLevel.DEBUG);
	}
}
