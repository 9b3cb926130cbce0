/*
 * Declares the pieces of an export workflow driven by DatevImportStepDetails. These are locating
 * an export tool path and building command strings for the Mandantenliste export and for
 * per-company exports. They also cover running the Mandantenliste export, then locating,
 * verifying, opening and reading its file into companies. Reading a protocol log and deleting
 * Azure source files round it out.
 */
using RENLAREL.Models;
using RENLAREL.Models.Integration.StepDetails.DatevImportStepDetails;
using System.Collections.Generic;
using System.IO;

namespace RENLAREL.Services.Integration.DataSources
{
    public interface IDatevDirectService
    {
        string SearchKrExportPath();
        string GetExportMandantenlisteCommand(string exportPath, string dataPath);
        /// <summary>
        /// Combines an export format, one MandantenlisteCompany, the data and export paths and a
        /// year string into a single command string.
        /// </summary>
        string GetCompanyExecutionCommand(DatevImportStepDetails.DatevExportFormat exportFormat, MandantenlisteCompany company, string dataPath, string exportPath, string year);
        Task<IEnumerable<MandantenlisteCompany>> GetCompaniesFromMandantenlisteFile(ConnectionCredentials connectionCredentials, DatevImportStepDetails details, CancellationToken cancellationToken);
        string GetMandantenlisteFilePath(ConnectionCredentials connectionCredentials, DatevImportStepDetails stepDetails);
        Task VerifyMandantenlisteFile(DatevImportStepDetails stepDetails, string mandantenlisteFilePath);
        Task<StreamReader> GetStreamReaderToFile(DatevImportStepDetails stepDetails, string filePath);
        Task DeleteAzureSourceFiles(DatevImportStepDetails stepDetails);
        (string, string) VerifyExtractionPeriod(DatevImportStepDetails stepDetails);
        /// <summary>
        /// Takes the tool path together with the same export and data paths the command builders
        /// use, can be cancelled, and reports the outcome as a bool.
        /// </summary>
        Task<bool> ExecuteExportMandantenlisteFile(string krExportPath, string exportPath, string dataPath, CancellationToken cancellationToken);
        Task<string> GetProtocolFileLog(string filePath);
    }
}
