/*
 * Declares running an agent procedure from AgentExecutionOptions, returning an integer
 * asynchronously.
 */
using RENLAREL.Models.Integration.StepDetails;
using System.Threading.Tasks;

namespace RENLAREL.Services.Integration.Pipelines
{
    public interface IAgentService
    {
        Task<int> ExecuteAgentProcedure(AgentExecutionOptions executionOptions);
    }
}
