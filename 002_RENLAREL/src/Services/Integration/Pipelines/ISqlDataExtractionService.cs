/*
 * Declares extraction of one module's data from a data source for the given company IDs. It runs
 * within a pipeline step under an execution ID, with separate credentials for the target.
 */
using RENLAREL.Models;
using RENLAREL.Models.Integration.DataSources;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails.Etl;

namespace RENLAREL.Services.Integration.Pipelines
{
    public interface ISqlDataExtractionService
    {
        Task ExecuteSqlDataExtractionAsync(DataSource dataSource, string moduleName, string[] companyIds, PipelineStep step, EtlStepDetails etlStepDetails, ConnectionCredentials targetConnectionCredentials, string executionID, CancellationTokenSource cancellationTokenSource);
    }
}
