/*
 * Runs a pipeline step that calls a stored procedure through a cluster connector taken from a
 * fresh DI scope, and renders the same step as a T-SQL script for display. Parameter values come
 * from the step details: a value of "$DataSourceID" is replaced by the step's DataSourceID, other
 * "$"-prefixed values are looked up among the pipeline global parameters, and empty numeric values
 * become "0". StartStep stores the credentials, execution ID and cancellation source in fields
 * that ExecuteProcedure then reads, so the instance holds per-run state. PrepareResultingCommand
 * builds a SqlCommand from JSON step data and turns it into DECLARE/EXEC/SELECT text.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using RENLAREL.DataSources.DataSourceQuery;
using RENLAREL.Extensions;
using RENLAREL.Models;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails;
using RENLAREL.Models.Parameters;
using RENLAREL.Services.Interfaces.Parameters;
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RENLAREL.Services.Interfaces;
// ReSharper disable AsyncConverter.AsyncMethodNamingHighlighting

namespace RENLAREL.Services.Integration.Pipelines
{
    public class ProcedureProcessService : PipelineStepServiceBase, IProcedureProcessService
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly IResponseService _responseService;
        private readonly IPipelineStepLogService _pipelineStepLogService;
        private readonly IUserPreferenceService _userPreferenceService;
        /// <summary>
        /// Per-run state assigned by StartStep and read inside ExecuteProcedure for the timeout
        /// lookup and the cancellation checks.
        /// </summary>
        private ConnectionCredentials _connectionCredentials;
        private string _executionID;
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Marks a parameter value as a reference, either to a global parameter ID or to the data
        /// source alias.
        /// </summary>
        private const string ParameterValuePrefix = "$";
        private const string DataSourceIDAlias = "DataSourceID";

        public ProcedureProcessService(
            IServiceProvider serviceProvider,
            IPipelineLogService pipelineLogService,
            IResponseService responseService,
            IPipelineStepLogService pipelineStepLogService,
            IUserPreferenceService userPreferenceService)
            : base(pipelineLogService)
        {
            _serviceProvider = serviceProvider;
            _responseService = responseService;
            _pipelineStepLogService = pipelineStepLogService;
            _userPreferenceService = userPreferenceService;
        }

        /// <summary>
        /// Maps the procedure's status code through IsSuccessStatusCode to "Finished" or "Finished
        /// (with errors)"; nothing here catches exceptions, so a failure or cancellation inside
        /// ExecuteProcedure propagates to the caller instead of producing a status.
        /// </summary>
        public async Task<PipelineExecutionResult> StartStep(PipelineStep step, ConnectionCredentials connectionCredentials, string executionID, CancellationTokenSource cancellationTokenSource)
        {
            _connectionCredentials = connectionCredentials;
            _executionID = executionID;
            _cancellationTokenSource = cancellationTokenSource;
            _connectionCredentials = connectionCredentials;
            // The fields must be set before this call, because ExecuteProcedure reads them rather
            // than only its arguments.
            var result = new PipelineExecutionResult { ExecutionStatus = _responseService.IsSuccessStatusCode(await ExecuteProcedure(connectionCredentials, step, executionID)) ? "Finished" : "Finished (with errors)" };
            return result;
        }
        /// <summary>
        /// TestExecuteProcedure is called without an execution ID here, so no info-message handler
        /// is attached during a test run.
        /// </summary>
        public async Task<int> TestStep(ConnectionCredentials connectionCredentials, PipelineStep step, CancellationTokenSource cancellationToken)
        {
            return await TestExecuteProcedure(connectionCredentials, step, cancellationToken);
        }

        /// <summary>
        /// Resolves parameters and timeout, runs the procedure, waits one second, then returns the
        /// connector's status code; cancellation is checked before the connector is used, before
        /// execution and after the wait.
        /// </summary>
        private async Task<int> ExecuteProcedure(ConnectionCredentials connectionCredentials, PipelineStep step, string executionID = null)
        {
            var globalParameters = _userPreferenceService.GetPipelineGlobalParameters(connectionCredentials);
            var stepDetails = (ProcedureStepDetails)step.StepDetails;
            IDictionary<string, object> parameter = GetParameters(stepDetails, globalParameters);

            int executionTimeoutSec = _userPreferenceService.GetIntegrationTimeoutInSeconds(_connectionCredentials);

            await ThrowIfCancellationRequested(_connectionCredentials, _executionID, _cancellationTokenSource);

            // The scope, and every service resolved from it, is disposed when the method returns,
            // so the connector lasts only for this call.
            using var serviceScope = _serviceProvider.CreateScope();
            var clusterConnector = serviceScope.ServiceProvider.GetService<IClusterConnector>();

            if (executionID != null)
            {
                var pipelineStepLogService = serviceScope.ServiceProvider.GetService<IPipelineStepLogService>();
                // Each SQL info message is appended to this step's log entry, prefixed with a
                // newline; the handler is attached only when an execution ID is given.
                clusterConnector.SqlInfoMessageHandler = async message => await _pipelineStepLogService.UpdatePipelineStepLogMessage(connectionCredentials, executionID, step.PipelineID, step.StepID, "\n" + message, false);
            }

            await ThrowIfCancellationRequested(_connectionCredentials, _executionID, _cancellationTokenSource);

            var executionResult = await clusterConnector.ExecuteAsync(
                connectionCredentials,
                stepDetails.ProcedureName,
                parameter, executionTimeoutSec: executionTimeoutSec,
                cancellationTokenSource: _cancellationTokenSource);

            // Task.Delay throws TaskCanceledException if the token is cancelled during the pause,
            // so a cancellation in this window also ends the step with an exception.
            await Task.Delay(TimeSpan.FromSeconds(1), _cancellationTokenSource.Token);

            await ThrowIfCancellationRequested(_connectionCredentials, _executionID, _cancellationTokenSource);

            return executionResult.StatusCode;
        }

        /// <summary>
        /// Follows the same path as ExecuteProcedure but uses only its arguments, skips the
        /// explicit cancellation checks and tolerates a null cancellation source for the delay.
        /// </summary>
        private async Task<int> TestExecuteProcedure(ConnectionCredentials connectionCredentials, PipelineStep step,
            CancellationTokenSource cancellationTokenSource, string executionID = null)
        {
            var globalParameters = _userPreferenceService.GetPipelineGlobalParameters(connectionCredentials);
            var stepDetails = (ProcedureStepDetails)step.StepDetails;
            IDictionary<string, object> parameters = GetParameters(stepDetails, globalParameters);

            int executionTimeoutSec = _userPreferenceService.GetIntegrationTimeoutInSeconds(connectionCredentials);

            using var serviceScope = _serviceProvider.CreateScope();
            var clusterConnector = serviceScope.ServiceProvider.GetService<IClusterConnector>();

            if (executionID != null)
            {
                var pipelineStepLogService = serviceScope.ServiceProvider.GetService<IPipelineStepLogService>();
                clusterConnector.SqlInfoMessageHandler = async message => await _pipelineStepLogService.UpdatePipelineStepLogMessage(connectionCredentials, executionID, step.PipelineID, step.StepID, "\n" + message, false);
            }

            var executionResult = await clusterConnector.ExecuteAsync(
                connectionCredentials,
                stepDetails.ProcedureName,
                parameters, executionTimeoutSec: executionTimeoutSec,
                cancellationTokenSource: cancellationTokenSource);

            // With no cancellation source the pause uses CancellationToken.None and cannot be
            // interrupted.
            await Task.Delay(TimeSpan.FromSeconds(1), cancellationTokenSource?.Token ?? CancellationToken.None);

            return executionResult.StatusCode;
        }

        /// <summary>
        /// Builds a name-to-value map in an ExpandoObject; through IDictionary.Add a repeated
        /// parameter name throws ArgumentException instead of overwriting.
        /// </summary>
        private IDictionary<string, object> GetParameters(ProcedureStepDetails stepDetails, Parameter[] globalParameters)
        {
            IDictionary<string, object> parameter = new ExpandoObject();

            var parameters = ReplacePredefinedDataSourceParameter(stepDetails);

            foreach (var parameterJToken in parameters)
            {
                parameter.Add(parameterJToken.Name, GetParameterValue(parameterJToken, globalParameters));
            }

            return parameter;
        }

        /// <summary>
        /// Plain values, and null ones, go straight to GetValue; a "$" value is resolved through
        /// the global parameters first. Example: Value "$Region" matches the global parameter with
        /// ParameterID "Region" and takes the Value of its first Active entry.
        /// </summary>
        private object GetParameterValue(StepDetailsParameter parameter, IEnumerable<Parameter> globalParameters)
        {
            if (parameter.Value == null || !parameter.Value.StartsWith(ParameterValuePrefix))
            {
                return GetValue(parameter);
            }

            // The match is an exact, case-sensitive comparison of "$" plus ParameterID with the
            // whole value.
            var globalParameterToken = globalParameters?.FirstOrDefault(x => ParameterValuePrefix + x?.ParameterID == parameter.Value);
            var customValue = Convert.ToString(globalParameterToken?.Values?.FirstOrDefault(x => x.Active)?.Value);

            return GetValue(parameter, customValue);
        }

        /// <summary>
        /// Builds a stored-procedure command with no connection, used only to generate script text;
        /// each step parameter gets an "@" prefix, and a ReturnVal parameter is added to capture
        /// the procedure's return value.
        /// </summary>
        private SqlCommand PrepareSqlCommand(ConnectionCredentials connectionCredentials,
            ProcedureStepDetails stepDetails)
        {
            var globalParameters = _userPreferenceService.GetPipelineGlobalParameters(connectionCredentials);
            var command =
                new SqlCommand(stepDetails.ProcedureName)
                {
                    CommandType = CommandType.StoredProcedure
                };

            var parameters = ReplacePredefinedDataSourceParameter(stepDetails).ToList();

            // SqlParameter defaults to Input direction, so these parameters appear in the EXEC
            // list but are not declared or selected in the script.
            parameters.ForEach(p => command.Parameters.Add(new SqlParameter("@" + p.Name, GetType(p))
            {
                Value = GetParameterValue(p, globalParameters)
            }));

            command.Parameters.Add(new SqlParameter
            {
                ParameterName = "ReturnVal",
                SqlDbType = SqlDbType.Int,
                Direction = ParameterDirection.ReturnValue
            });

            return command;
        }

        /// <summary>
        /// Only the exact string "numeric" maps to Int; every other type, including null, becomes
        /// NVarChar.
        /// </summary>
        private SqlDbType GetType(StepDetailsParameter parameter)
        {
            var type = parameter.Type switch
            {
                "numeric" => SqlDbType.Int,
                _ => SqlDbType.NVarChar
            };

            return type;
        }

        /// <summary>
        /// A non-null customValue wins even when empty; otherwise a numeric parameter with a null
        /// or empty value becomes "0", and anything else returns the raw value, which may be null.
        /// Example: Type "numeric", Value "" gives "0"; a global value "5" gives "5".
        /// </summary>
        private object GetValue(StepDetailsParameter parameter, string customValue = null)
        {
            const string zeroPaddedValue = "0";

            return customValue != null ? customValue : parameter.Type == "numeric" && string.IsNullOrEmpty(parameter.Value) ? zeroPaddedValue : parameter.Value;
        }

        /// <summary>
        /// PrepareSqlCommand always sets CommandType.StoredProcedure, so from here the switch
        /// reaches GetProcedureCommand.
        /// </summary>
        public ResultingCommand PrepareResultingCommand(ConnectionCredentials connectionCredentials,
            JObject stepData)
        {
            var stepDetails = stepData.ToObject<ProcedureStepDetails>();
            var command = PrepareSqlCommand(connectionCredentials, stepDetails);

            var sqlCommand = command.CommandType switch
            {
                CommandType.Text => GetTextCommand(command),
                CommandType.StoredProcedure => GetProcedureCommand(command),
                _ => new ResultingCommand { Code = string.Empty }
            };

            return sqlCommand;
        }

        private ResultingCommand GetProcedureCommand(SqlCommand command)
        {
            var parameters = command.Parameters.Cast<SqlParameter>().ToArray();
            var parametersToDeclare = parameters.Where(p =>
                p.Direction == ParameterDirection.InputOutput ||
                p.Direction == ParameterDirection.Output).ToArray();

            var declareParameters = parametersToDeclare.Select(
                p => $"DECLARE {p.ParameterName}\t{p.SqlDbType}\t={p.ParameterValueForSql()}").ToArray();

            // The return-value parameter is left out of the argument list because @return_value
            // already captures it.
            var executionParameters = parameters
                .Where(p => p.Direction != ParameterDirection.ReturnValue)
                .Select(p => "\t\t" + p.ParameterName + " = " + p.ParameterValueForSql());

            var sqlParameters = parametersToDeclare
                .Select(p => $"SELECT '{p.ParameterName}' = @{p.ParameterName})");

            // AppendJoin over an empty sequence appends nothing, so with only input parameters no
            // extra DECLARE or SELECT lines appear.
            var sqlCommands = new StringBuilder("DECLARE @return_value int\n")
                .AppendJoin(";\n", declareParameters)
                .AppendLine($"\nEXEC\t@return_value = {command.CommandText}")
                .AppendJoin(",\n", executionParameters)
                .AppendLine("\n\nSELECT 'Return Value' = @return_value")
                .AppendJoin("\n", sqlParameters);

            return new ResultingCommand { Code = sqlCommands.ToString() };
        }

        private ResultingCommand GetTextCommand(SqlCommand command)
        {
            return new ResultingCommand { Code = command.CommandText };
        }

        /// <summary>
        /// Only the first parameter whose value is exactly "$DataSourceID" is replaced, and only
        /// when the step has a DataSourceID; the change is made in place on stepDetails.Parameters,
        /// so later reads of the same object see the real ID.
        /// </summary>
        private IEnumerable<StepDetailsParameter> ReplacePredefinedDataSourceParameter(ProcedureStepDetails stepDetails)
        {
            const string valueToReplace = ParameterValuePrefix + DataSourceIDAlias;

            // With no DataSourceID the placeholder stays and GetParameterValue later treats it as
            // a lookup of a global parameter with ID "DataSourceID".
            if (!string.IsNullOrEmpty(stepDetails.DataSourceID))
            {
                var parameter = stepDetails.Parameters.FirstOrDefault(p => p.Value == valueToReplace);

                if (parameter != null)
                {
                    parameter.Value = stepDetails.DataSourceID;
                }
            }

            return stepDetails.Parameters;
        }
    }
}
