using RENLAREL.DTOs.Integration.DataSource;
using RENLAREL.Models;
using RENLAREL.Models.Integration.Companies;
using RENLAREL.Models.Integration.Datev;
using RENLAREL.Models.Integration.DataSource;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails;

namespace RENLAREL.Services.Integration
{
    /// <summary>
    /// DATEV exports for the older DATEV pipeline steps (see <see cref="DatevService"/>).
    /// </summary>
    public interface IDatevService
    {
        Task<IEnumerable<DatevClientExecutionDTO>> FetchMandantenListeData(ConnectionCredentials connectionCredentials, string datevDataSourceID);

        IAsyncEnumerable<Company> GetCompanies(ConnectionCredentials connectionCredentials, PipelineStep step, string dataSourceID);

        IAsyncEnumerable<KrexpFile> GetDataExtractionScriptTemplates(ConnectionCredentials connectionCredentials, string moduleID);

        IAsyncEnumerable<DatevPowerShellCommand> GetDataExtractionCommands(ConnectionCredentials connectionCredentials,
            PipelineStep step, EtlDatevStepDetails stepDetails, DatevDataSource datevDataSource, IEnumerable<Company> companies);

        Task<IEnumerable<string>> GetDataExtractionFiles(ConnectionCredentials connectionCredentials, string dataSourceID, Company company,
            IEnumerable<string> fileNamePlaceholders, string startYear, string endYear);

        IEnumerable<string> GetDatesInRangeForCompany(Company company, IEnumerable<DatevClientExecutionDTO> mandantenListeClients, string startDate, string endDate);

        string ReplacePlaceholders(string text, IDictionary<string, string> placeholders);

        bool CheckDateRange(string startYear, string endYear);

        Task<DatevProcessExecutionResult> RunDatevProcess(string fileName, string arguments, DatevProcessExecutionDetails details, CancellationToken cancellationToken);
    }
}
