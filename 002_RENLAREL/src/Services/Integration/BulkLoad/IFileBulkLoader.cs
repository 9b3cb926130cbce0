/*
 * Declares a loader for three file kinds. Each method takes a BulkLoadInformation and yields a
 * BulkLoadExecutionResult, and only the third is asynchronous. The third also takes a file path, a
 * SQL command and extra column values keyed by name.
 */
using RENLAREL.Models;
using RENLAREL.Models.Integration.BulkLoad;

namespace RENLAREL.Services.Integration.BulkLoad
{
    public interface IFileBulkLoader
    {
        BulkLoadExecutionResult ExecuteBulkLoadForCsvFile(BulkLoadInformation bulkLoadInformation);

        BulkLoadExecutionResult ExecuteBulkLoadForXlsFile(BulkLoadInformation bulkLoadInformation);

        Task<BulkLoadExecutionResult> ExecuteBulkLoadForDatevMDBFile(BulkLoadInformation bulkLoadInformation, string filePath, string sqlCommand, IDictionary<string, object> additionalColumns);
    }
}
