/*
 * Declares asynchronous notifications about posted pipeline logs and pipeline step logs, each
 * scoped to a database connection.
 */
using RENLAREL.Models;
using RENLAREL.Models.Integration.Pipelines;
using System.Threading.Tasks;

namespace RENLAREL.Services.Hubs
{
	public interface IPipelineLogHubService
	{
		Task PipelineLogPosted(ConnectionCredentials connectionCredentials, PipelineLog postedLog);
		Task PipelineStepLogPosted(ConnectionCredentials connectionCredentials, PipelineStepLog postedStepLog);
	}
}
