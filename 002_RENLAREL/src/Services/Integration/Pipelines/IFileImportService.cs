/*
 * Extends IProcessService, so a file import step can be started and tested like other steps. It
 * adds a connection test on raw step JSON, previews of the selected files and initial column
 * detection. It also covers target-table work: an existence check, the CREATE statement, creation,
 * script execution and reading rows back.
 */
using System.Threading.Tasks;
using RENLAREL.Models;
using Newtonsoft.Json.Linq;
using RENLAREL.Models.Integration.StepDetails.FileImportStepDetails;
using System.Collections.Generic;
using RENLAREL.Models.Integration;

namespace RENLAREL.Services.Integration.Pipelines
{
    public interface IFileImportService: IProcessService
    {
        Task<string> TestConnection(JObject stepData);

        Task<List<ImportFilePreview>> GetSelectedImportFilesPreview(FileImportStepDetails stepDetails);

        Task CreateTargetTable(ConnectionCredentials connectionCredentials, FileImportStepDetails stepDetails);

        Task ExecuteSqlScript(ConnectionCredentials connectionCredentials, ExecuteSqlScriptModel executeSqlScriptModel);

        Task<bool> TargetTableExist(ConnectionCredentials connectionCredentials, FileImportStepDetails stepDetails);

        Task<string> GetCreateTableStatement(ConnectionCredentials connectionCredentials, FileImportStepDetails stepDetails);

        Task<IReadOnlyCollection<FileImportColumn>> GetInitialFileImportColumns(FileImportStepDetails stepDetails);

        /// <summary>
        /// Returns rows as string-keyed dictionaries wrapped in a stored-procedure result, and can
        /// be cancelled.
        /// </summary>
        Task<GetStoredProcedureResult<IReadOnlyCollection<IDictionary<string, object>>>> GetTargetTableData(ConnectionCredentials connectionCredentials, FileImportStepDetails stepDetails, CancellationToken cancellationToken);
    }
}
