/*
 * Declares bulk loading of files within a pipeline step, with each call tied to connection
 * credentials, a step and an execution id. Local and Azure Storage loads take a path list, a
 * connection string, a commit batch size and file import details. DATEV CSV and MDB loads take
 * bulk load information, and the MDB load adds a file path, a query and extra columns. It also
 * declares Azure Storage connection testing and listing the registered file extensions.
 */
using RENLAREL.Models;
using RENLAREL.Models.AzureStorage;
using RENLAREL.Models.Integration.BulkLoad;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails.FileImportStepDetails;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RENLAREL.Services.Integration.BulkLoad
{
    public interface IFileBulkExecutor
    {
        Task ExecuteBulkLoadOfLocalFiles(
			ConnectionCredentials connectionCredentials, 
			PipelineStep step, 
			string executionId,
			string connectionString, int commitBatchSize, 
			List<string> filePathList, 
			FileImportStepDetails stepDetails);

		/// <summary>
		/// The argument order differs from the local variant: here the step details come before the
		/// file path list.
		/// </summary>
		Task ExecuteBulkLoadOfAzureStorageFiles(
			ConnectionCredentials connectionCredentials, 
			PipelineStep step, 
			string executionId, 
			string connectionString, 
			int commitBatchSize, 
			FileImportStepDetails stepDetails, 
			List<string> filePathList);
		Task<string> TestConnectionToAzureStorage(AzureStorageConnectionDetails azureStorageConnectionDetails);
        Task ExecuteBulkLoadOfDatevCsvFile(
			ConnectionCredentials connectionCredentials, 
			PipelineStep step, 
			string executionId, 
			BulkLoadInformation bulkLoadInformation);

		Task ExecuteBulkLoadOfDatevMdbFile(
			ConnectionCredentials connectionCredentials,
			PipelineStep step,
			string executionId,
			BulkLoadInformation bulkLoadInformation,
			string filePath,
			string query,
			IDictionary<string, object> additionalColumns);

		IReadOnlyCollection<string> GetRegisteredFileExtensions();
	}
}
