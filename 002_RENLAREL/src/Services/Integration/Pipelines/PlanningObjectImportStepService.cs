/*
 * Runs a pipeline step that imports planning data from a file. It first runs the base step setup,
 * then works from the step details and credentials kept by the base class. It checks that the file
 * exists, picks the narrowest import scope the filled-in fields allow (product, then product line,
 * then factory), and checks for cancellation between phases. When no scope matches, nothing is
 * imported and the step still reports success.
 */
using RENLAREL.Models;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails;
using System.IO.Abstractions;
using System.Threading;
using System.Threading.Tasks;

namespace RENLAREL.Services.Integration.Pipelines
{
    public class PlanningObjectImportStepService : PipelineStepServiceBase<PlanningObjectImportStepDetails>
    {
        private readonly IFileSystem _fileSystem;
        private readonly IImportExportService _importExportService;

        public PlanningObjectImportStepService(IPipelineLogService pipelineLogService, IFileSystem fileSystem,
            IImportExportService importExportService,
            IPipelineStepLogService pipelineStepLogService, IUserPreferenceService userPreferenceService) : base(
            pipelineLogService, pipelineStepLogService, userPreferenceService)
        {
            _fileSystem = fileSystem;
            _importExportService = importExportService;
        }

        public override async Task<PipelineExecutionResult> StartStep(PipelineStep step,
            ConnectionCredentials connectionCredentials, string executionID,
            CancellationTokenSource cancellationTokenSource)
        {
            var result = await base.StartStep(step, connectionCredentials, executionID, cancellationTokenSource);
            // Success is set up front; a failed import surfaces as an exception, not as a changed
            // status.
            result.ExecutionStatus = "Success";

            await ThrowIfCancellationRequested();

            var filePath = _stepDetails.FilePath;
            // A false result covers both a missing file and one the service account cannot see. In
            // that case a new result object is returned, so anything the base call put on result
            // is not carried over.
            if (!_fileSystem.File.Exists(filePath))
            {
                return new PipelineExecutionResult()
                {
                    ExecutionStatus = "Error",
                    ErrorMessage = $"Provided file path {filePath} does not exist or the RENLARELService user has no permission to see it."
                };
            }

            await ThrowIfCancellationRequested();

            // Cluster must be set for every branch but is never passed to the import calls. For
            // example, Factory "F1", ProductLine "L2", an empty Product and Cluster "C" reach
            // ImportProductLine. With an empty Cluster, no branch runs.
            if(!string.IsNullOrEmpty(_stepDetails.Product) && !string.IsNullOrEmpty(_stepDetails.ProductLine) && !string.IsNullOrEmpty(_stepDetails.Factory) && !string.IsNullOrEmpty(_stepDetails.Cluster))
            {
                await _importExportService.ImportProduct(_connectionCredentials, _stepDetails.Factory, _stepDetails.ProductLine, _stepDetails.Product, _stepDetails.FilePath);
            }
            else if (!string.IsNullOrEmpty(_stepDetails.ProductLine) && !string.IsNullOrEmpty(_stepDetails.Factory) && !string.IsNullOrEmpty(_stepDetails.Cluster))
            {
                await _importExportService.ImportProductLine(_connectionCredentials, _stepDetails.Factory, _stepDetails.ProductLine, _stepDetails.FilePath);
            }
            else if (!string.IsNullOrEmpty(_stepDetails.Factory) && !string.IsNullOrEmpty(_stepDetails.Cluster))
            {
                await _importExportService.ImportFactory(_connectionCredentials, _stepDetails.Factory, _stepDetails.FilePath);
            }

            // A final check lets a cancellation requested during the import win over the success
            // result.
            await ThrowIfCancellationRequested();

            return result;
        }
    }
}
