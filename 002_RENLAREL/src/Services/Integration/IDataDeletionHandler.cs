/*
 * Declares deleting integration data for a pipeline step and execution, with cancellation,
 * returning an int.
 */
using System.Threading;
using System.Threading.Tasks;
using RENLAREL.Models;
using RENLAREL.Models.Integration;
using RENLAREL.Models.Integration.Pipelines;

namespace RENLAREL.Services.Integration
{
	public interface IDataDeletionHandler
	{
		Task<int> DeleteIntegrationData(DeleteIntegrationValuesModel model, ConnectionCredentials connectionCredentials,
			PipelineStep step, string executionID, CancellationToken ct);
	}
}
