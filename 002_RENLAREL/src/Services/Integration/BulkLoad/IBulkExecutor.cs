using RENLAREL.Models;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails.FileImportStepDetails;

namespace RENLAREL.Services.Integration.BulkLoad
{
    /// <summary>
    /// Loads the files of a file import step into the target table (older file import path, see <see cref="BulkExecutor"/>).
    /// </summary>
    public interface IBulkExecutor
    {
        Task ExecuteBulkLoadOfLocalFiles(ConnectionCredentials connectionCredentials, PipelineStep step, string executionId, string connectionString, int commitBatchSize, List<string> filePathList, FileImportStepDetails stepDetails);
    }
}
