using RENLAREL.Models;

namespace RENLAREL.Services.Integration.Pipelines
{
    /// <summary>
    /// Runs the data providing (sync agent) procedure of a module, agent.pSync_&lt;ModuleID&gt;:
    /// once for all companies on a full rebuild, else once per company key ("DataSourceID|CompanyID").
    /// </summary>
    public class AgentService : IAgentService
    {
        private readonly IClusterConnector _clusterConnector;

        public AgentService(IClusterConnector clusterConnector)
        {
            _clusterConnector = clusterConnector;
        }

        public async Task<int> ExecuteAgentProcedure(AgentExecutionOptions executionOptions)
        {
            var procedure = $"agent.pSync_{executionOptions.ModuleID}";
            var companyKeyBatches = executionOptions.FullRebuild || executionOptions.CompanyKeys == null || executionOptions.CompanyKeys.Length == 0
                ? new[] { string.Join(";", executionOptions.CompanyKeys ?? Array.Empty<string>()) }
                : executionOptions.CompanyKeys;

            _clusterConnector.SetSqlInfoMessageHandler(executionOptions.LogMessageCallback);

            var statusCode = StatusCodes.Status200OK;

            foreach (var companyKeys in companyKeyBatches)
            {
                if (executionOptions.TokenCancellationCallback != null)
                {
                    await executionOptions.TokenCancellationCallback();
                }

                var result = await _clusterConnector.ExecuteAsync(
                    executionOptions.ConnectionCredentials,
                    procedure,
                    new { CompanyKeys = companyKeys, FullRebuild = executionOptions.FullRebuild },
                    commandTimeout: executionOptions.ExecutionTimeoutInSec,
                    ct: executionOptions.CancellationTokenSource?.Token ?? default);

                // the worst status of the runs is the result
                statusCode = Math.Max(statusCode, result.StatusCode);
            }

            return statusCode;
        }
    }
}
