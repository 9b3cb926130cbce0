using RENLAREL.Models.Integration.BulkLoad;

namespace RENLAREL.Services.Integration.BulkLoad
{
    /// <summary>
    /// Bulk loads CSV, Excel and DATEV files into SQL Server tables (older file import path, see <see cref="BulkLoader"/>).
    /// </summary>
    public interface IBulkLoader
    {
        BulkLoadExecutionResult ExecuteBulkLoadForCsvFile(BulkLoadInformation bulkLoadInformation);

        BulkLoadExecutionResult ExecuteBulkLoadForXlsFile(BulkLoadInformation bulkLoadInformation);

        void ExecuteBulkLoadForDatevCsvFile(BulkLoadInformation bulkLoadInformation, IDictionary<string, object> additionalColumns);

        Task ExecuteBulkLoadForDatevMDBFile(BulkLoadInformation bulkLoadInformation, string filePath, DatevSqlFile sqlFile, IDictionary<string, object> additionalColumns);
    }
}
