/*
 * Declares an asynchronous ETL run for one pipeline step under an execution ID. It is handed a
 * CancellationTokenSource rather than a token.
 */
using RENLAREL.Models;
using RENLAREL.Models.Integration.Pipelines;

namespace RENLAREL.Services.Integration.Pipelines
{
    public interface IEtlExecutor
    {
        Task RunEtlProcess(ConnectionCredentials connectionCredentials, PipelineStep step, string executionID, CancellationTokenSource cancellationTokenSource);
    }
}
