using Microsoft.Data.SqlClient;
using RENLAREL.Models;

namespace RENLAREL.Services.Integration.Pipelines
{
    /// <summary>
    /// What <see cref="IAgentService.ExecuteAgentProcedure"/> needs to run the data providing procedure of a module.
    /// </summary>
    public class AgentExecutionOptions
    {
        public ConnectionCredentials ConnectionCredentials { get; set; }
        public string StepName { get; set; }
        public string ModuleID { get; set; }
        public string[] CompanyKeys { get; set; }
        public bool FullRebuild { get; set; }
        public int ExecutionTimeoutInSec { get; set; }
        public CancellationTokenSource CancellationTokenSource { get; set; }

        /// <summary>Called between companies; throws if the step was cancelled.</summary>
        public Func<Task> TokenCancellationCallback { get; set; }

        /// <summary>Writes messages of the procedure to the step log.</summary>
        public Func<SqlInfoMessageEventArgs, Task> LogMessageCallback { get; set; }
    }
}
