/*
 * Turns stored export-script templates and the client list of a DATEV data source into command
 * lines for an external export executable, then finds the files those runs leave in the staging
 * area. Templates are JSON files read from a module folder under the repository's integration
 * path. Data-source settings are resolved through the data-source services.
 * GetDatesInRangeForCompany sits between the two halves: it picks the financial-year date strings
 * that drive both command generation and file selection. Running a command goes through the system
 * process service, and the returned status code is paired with details that name the company, year
 * and script.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RENLAREL.DTOs.Integration.DataSource;
using RENLAREL.Extensions;
using RENLAREL.Models;
using RENLAREL.Models.Integration.Companies;
using RENLAREL.Models.Integration.Datev;
using RENLAREL.Models.Integration.DataSource;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails;
using RENLAREL.Services.Integration.Companies;
using RENLAREL.Services.Integration.DataSources;
using RENLAREL.Models.Integration.BulkLoad;
using System.IO;

namespace RENLAREL.Services.Integration
{
    /// <summary>
    /// Stateless apart from its injected services, so one instance can serve any number of
    /// connections; every method takes the credentials it needs.
    /// </summary>
    public class DatevService : IDatevService
    {
        private readonly IRepositoryConnector _repositoryConnector;
        private readonly IProgramDataService _programDataService;
        private readonly ICompanyService _companyService;
        private readonly IDataSourceService _dataSourceService;
        private readonly IDataSourceResolver _dataSourceResolver;
        private readonly ISystemProcessService _systemProcessService;
        private readonly IKrExportService _krExportService;

        /// <summary>
        /// Folder names joined under the integration path: DATEV, then KREXP, then the module ID,
        /// then either KREXP again (script templates) or SQL (SQL templates).
        /// </summary>
        private readonly string _datevDirectory = "DATEV";

        private readonly string _datevDirectoryAlias = "KREXP";

        private readonly string _datevSQLDirectory = "SQL";

        public DatevService (IRepositoryConnector repositoryConnector, IProgramDataService programDataService, ICompanyService companyService,
        IDataSourceService dataSourceService, IDataSourceResolver dataSourceResolver, ISystemProcessService systemProcessService, IKrExportService krExportService)
        {
            _repositoryConnector = repositoryConnector;
            _programDataService = programDataService;
            _companyService = companyService;
            _dataSourceService = dataSourceService;
            _dataSourceResolver = dataSourceResolver;
            _systemProcessService = systemProcessService;
            _krExportService = krExportService;
        }

        /// <summary>
        /// Resolves the data source first, because the client list is read from it, then
        /// materialises the whole async stream into a list.
        /// </summary>
        public async Task<IEnumerable<DatevClientExecutionDTO>> FetchMandantenListeData(ConnectionCredentials connectionCredentials, string datevDataSourceID)
        {
        
            var datevDataSource = await GetDatevDataSource(connectionCredentials, datevDataSourceID);

            var datevClientsDTO = await _krExportService.FetchClientsFromMandantenListe(datevDataSource).ToListAsync();

            return datevClientsDTO;

        }

        /// <summary>
        /// Lazy stream: companies are looked up one at a time as the caller enumerates. An unknown
        /// ID throws only when reached, after earlier companies have already been yielded.
        /// </summary>
        public async IAsyncEnumerable<Company> GetCompanies(ConnectionCredentials connectionCredentials, PipelineStep step, string dataSourceID)
        {
            string[] companyIds = step.StepCompanyIDs;

            foreach (var id in companyIds)
            {
                string companyId = id;

                Company company = await _companyService.GetCompany(connectionCredentials, dataSourceID, companyId) ?? throw new ApplicationException("No Company with id '" + companyId + "' available.");

                yield return company;
            }
        }

        /// <summary>
        /// Iterator method, so the directory check and any exception only happen once enumeration
        /// starts, not when the method is called. Each file's text is parsed as JSON, and its bare
        /// file name is stored on the result so commands and execution details can refer back to
        /// it.
        /// </summary>
        public async IAsyncEnumerable<KrexpFile> GetDataExtractionScriptTemplates(
            ConnectionCredentials connectionCredentials,
            string moduleID)
        {
            var integrationFolderPath = _repositoryConnector.GetIntegrationFolderPath(
                connectionCredentials.ServerName, connectionCredentials.ClusterName);

            string path = Path.Combine(integrationFolderPath, _datevDirectory, _datevDirectoryAlias, moduleID,
                _datevDirectoryAlias);

            if (!System.IO.Directory.Exists(path))
            {
                throw new ApplicationException(
                    "The path to the directory with the data extraction scripts does not exist.");
            }

            var filePaths = System.IO.Directory.GetFiles(path, "*.krexp");

            foreach (var filePath in filePaths)
            {
                var fileContent = await System.IO.File.ReadAllTextAsync(filePath);
                var deserializedObject = JsonConvert.DeserializeObject<KrexpFile>(fileContent);
                deserializedObject.NameOfScriptFile = Path.GetFileName(filePath);
                yield return deserializedObject;
            }
        }

        /// <summary>
        /// Same pattern as the script templates, but reads *.sql files from the SQL subfolder;
        /// their content is still parsed as JSON into DatevSqlFile.
        /// </summary>
        public async IAsyncEnumerable<DatevSqlFile> GetKostMDBFileTemplates(ConnectionCredentials connectionCredentials,
            string moduleID)
        {
            var integrationFolderPath = _repositoryConnector.GetIntegrationFolderPath(
                connectionCredentials.ServerName, connectionCredentials.ClusterName);

            string path = Path.Combine(integrationFolderPath, _datevDirectory, _datevDirectoryAlias, moduleID,
                _datevSQLDirectory);

            if (!System.IO.Directory.Exists(path))
            {
                throw new ApplicationException(
                    "The path to the directory with the sql files does not exist.");
            }

            var filePaths = System.IO.Directory.GetFiles(path, "*.sql");

            foreach (var filePath in filePaths)
            {
                var fileContent = await System.IO.File.ReadAllTextAsync(filePath);
                var deserializedObject = JsonConvert.DeserializeObject<DatevSqlFile>(fileContent);
                deserializedObject.NameOfScriptFile = Path.GetFileName(filePath);
                yield return deserializedObject;
            }
        }


        /// <summary>
        /// The data source's own KrExportPath wins. Only when it is null or empty is the template's
        /// default under the literal key "{krexport_path}" used. If both are missing or empty, this
        /// throws.
        /// </summary>
        public string GetKrExportPath(DatevDataSource dataSource, KrexpFile file)
        {
            string krExportPath = dataSource.KrExportPath;
            if (string.IsNullOrEmpty(krExportPath))
            {
                if (!file.Defaults.TryGetValue("{krexport_path}", out var defaultKrExportPath)
                    || string.IsNullOrEmpty(defaultKrExportPath))
                {
                    throw new ApplicationException("KrExportPath is not defined or empty.");
                }

                krExportPath = defaultKrExportPath;
            }

            return krExportPath;
        }

        /// <summary>
        /// Templates and clients are loaded once, before any command is yielded; commands are then
        /// produced lazily. The output is a cross product: for example, 2 companies with 3 years
        /// each and 4 templates give 2 × 3 × 4 = 24 commands.
        /// </summary>
        public async IAsyncEnumerable<DatevPowerShellCommand> GetDataExtractionCommands(ConnectionCredentials connectionCredentials,
            PipelineStep step, EtlDatevStepDetails stepDetails, DatevDataSource datevDataSource, IEnumerable<Company> companies)
        {
            // Required script files 
            var requiredScriptFiles = await GetDataExtractionScriptTemplates(connectionCredentials, step.ModuleID).ToListAsync();
            
            // Clients from the Mandanten Liste
            var mandantenListeClients = await _krExportService.FetchClientsFromMandantenListe(datevDataSource).ToListAsync();
            
            foreach (Company company in companies)
            {
                // Computed per company, because the fiscal-year start month, the day segment of
                // the ID and the matching client years all differ by company.
                var datesInRange = GetDatesInRangeForCompany(company, mandantenListeClients, stepDetails.StartDate, stepDetails.EndDate).ToArray();
                
                foreach (var financialYear in datesInRange)
                {
                    foreach (var file in requiredScriptFiles)
                    {
                        // The executable path and the parameter string are kept apart here, unlike
                        // PreparePowerShellCommand, so the runner can pass them as file name and
                        // arguments.
                        yield return new DatevPowerShellCommand()
                        {
                            Command = GetKrExportPath(datevDataSource, file),
                            Parameters = PreparePowerShellScriptCommandParameters(connectionCredentials, datevDataSource, company, file, financialYear),
                            ExecutionDetails = new()
                            {
                                KrexpFile = file.NameOfScriptFile,
                                CompanyName = company.CompanyName,
                                FinancialYear = financialYear
                            }
                        };
                    }
                }


            }
        }

        /// <summary>
        /// The `as` cast yields null when the resolved connection is not a DatevDataSource, so
        /// callers receive null rather than an exception in that case.
        /// </summary>
        public async Task<DatevDataSource> GetDatevDataSource(ConnectionCredentials connectionCredentials, string dataSourceID)
        {
            var dataSource = await _dataSourceService.GetDataSource(connectionCredentials, dataSourceID);

            return (await _dataSourceResolver.DeserializeDataSourceConnection(connectionCredentials, dataSource.SourceType, dataSource.ConnectionValuesJSON)) as DatevDataSource;
        }

        /// <summary>
        /// Quotes the executable path so paths with spaces stay one token. The parameter string
        /// already starts with a space, so plain concatenation separates them.
        /// </summary>
        public string PreparePowerShellCommand(ConnectionCredentials connectionCredentials, DatevDataSource dataSource, Company company, KrexpFile file, string year)
        {
            var executableName = GetKrExportPath(dataSource, file);
            var commandParameters = PreparePowerShellScriptCommandParameters(connectionCredentials, dataSource, company, file, year);
            var command = @$"""{executableName}""" + commandParameters;
            return command;
        }

        /// <summary>
        /// Looks in staging/&lt;dataSourceID&gt;/&lt;CompanyID&gt;. Each name template has
        /// {datev_year} turned into a wildcard, for example "Buchungen_{datev_year}.csv" becomes
        /// "Buchungen_*.csv". Every match must then pass IsDataExtractionTargetFile against the
        /// company's date list.
        /// </summary>
        public async Task<IEnumerable<string>> GetDataExtractionFiles(ConnectionCredentials connectionCredentials, string dataSourceID, Company company, IEnumerable<string> fileNamePlaceholders, string startYear, string endYear)
        {
            var targetFiles = new List<string>();
            
            var mandantenListeClients = await FetchMandantenListeData(connectionCredentials, dataSourceID);
            
            var stagingPath = _programDataService.GetStagingPath(connectionCredentials.ServerName, connectionCredentials.ClusterName);
            var directoryPath = Path.Combine(stagingPath, dataSourceID, company.CompanyID);

            var dates = GetDatesInRangeForCompany(company, mandantenListeClients, startYear, endYear).ToArray();
            
            foreach (var fileName in fileNamePlaceholders)
            {
                var pattern = fileName.Replace("{datev_year}", "*");
                var files = Directory.GetFiles(directoryPath, pattern);

                var fileSelectionLogic = files.Where(path => IsDataExtractionTargetFile(Path.GetFileName(path), fileName, dates));

                targetFiles.AddRange(fileSelectionLogic);

            }

            return targetFiles;
        }

        /// <summary>
        /// Builds yyyyMMdd-style strings. A missing bound falls back to the current UTC year, and
        /// otherwise the first four characters are the year. The month comes from
        /// FinancialYearBegin, padded to two digits, defaulting to "01". The day is the third
        /// underscore segment of CompanyID with its first two characters dropped, or "01" when
        /// there is no third segment. Example: start "20210315", end "20231231", begin month 4, no
        /// third segment gives candidates "20210401", "20220401" and "20230401" before filtering.
        /// An end year before the start year makes Enumerable.Range throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public IEnumerable<string> GetDatesInRangeForCompany(Company company, IEnumerable<DatevClientExecutionDTO> mandantenListeClients, string startDate, string endDate)
        {
            int currentYear = DateTime.UtcNow.Year;

            int startYear = int.Parse(string.IsNullOrEmpty(startDate) ? $"{currentYear}" : startDate.Substring(0, 4));
            int endYear = int.Parse(string.IsNullOrEmpty(endDate) ? $"{currentYear}" : endDate.Substring(0, 4));

            string month = !company.FinancialYearBegin.HasValue ? "01" : $"{company.FinancialYearBegin}";
            month = month.Length < 2 ? "0" + month : month;
            string day = company.CompanyID.Split('_').ElementAtOrDefault(2);
            day = day?.Substring(2) ?? "01";

            var financialYears = Enumerable.Range(startYear, endYear - startYear + 1).Select(year => $"{year}{month}{day}");

            // The candidates are compared against the full start and end strings, not just their
            // years, so a fiscal start falling before startDate within the first year can be
            // dropped.
            if (!string.IsNullOrEmpty(startDate))
            {
                financialYears = financialYears.Where(financialYear => financialYear.IsGreaterThanOrEqual(startDate));
            }

            if (!string.IsNullOrEmpty(endDate))
            {
                financialYears = financialYears.Where(financialYear => financialYear.IsLessThanOrEqual(endDate));
            }

            // A client matches when the company ID begins with the client's ID plus an underscore.
            // If no client matches, the year list stays empty and no year filter is applied.
            var companyYears = mandantenListeClients
                .Where(client => company.CompanyID.StartsWith(client.CompanyID + "_"))
                .Select(client => client.Year)
                .ToList();

            if (companyYears.Count > 0)
            {
                financialYears = financialYears.Where(financialYear => companyYears.Any(year => financialYear.StartsWith(year)));
            }

            // The query is deferred, so it runs again on each enumeration; callers here take
            // ToArray once.
            return financialYears.Distinct();
        }

        /// <summary>
        /// Needs a CompanyID with at least two underscore segments, which become the berater and
        /// mandant values. Each template parameter is rendered as " -Key:Value", for example
        /// Jahr={Jahr} becomes " -Jahr:{Jahr}" and then " -Jahr:20230401". The computed values are
        /// substituted before the template defaults, so a default only fills placeholders the
        /// computed set left untouched.
        /// </summary>
        private string PreparePowerShellScriptCommandParameters(ConnectionCredentials connectionCredentials, DatevDataSource dataSource, Company company, KrexpFile file, string year)
        {
            var companyIdItems = company.CompanyID.Split('_');

            var stagingPath = _programDataService.GetStagingPath(connectionCredentials.ServerName, connectionCredentials.ClusterName);
            var stagingPathCompany = Path.Combine(stagingPath, dataSource.DataSourceID, company.CompanyID);

            var placeholders = new Dictionary<string, string>
            {
                { "datev_datapath", dataSource.DataPath },
                { "datev_year", year},
                { "berater", companyIdItems[0] },
                { "mandant", companyIdItems[1] },
                { "Jahr", year },
                { "Zieldatenpfad", stagingPathCompany },
                { "Zieldatei", file.TargetFileName.Replace("{datev_year}",year)}
            };

            StringBuilder sb = new();

            foreach (var parameter in file.Command.Parameters)
            {
                sb.Append($" -{parameter.Key}:{parameter.Value}");
            }

            var text = sb.ToString();

            var replacedFilePlaceholdersText = ReplacePlaceholders(text, placeholders);

            var replacedDefaultPlaceholdersText = ReplacePlaceholders(replacedFilePlaceholdersText, file.Defaults);

            return replacedDefaultPlaceholdersText;
        }


        /// <summary>
        /// Each key is wrapped in braces and all its occurrences are replaced in sequence. A value
        /// inserted earlier that itself contains a placeholder can still be replaced by a later
        /// entry.
        /// </summary>
        public string ReplacePlaceholders(string text, IDictionary<string, string> placeholders)
        {
            foreach (var placeholder in placeholders)
            {
                var replacer = $"{{{placeholder.Key}}}";
                if (text.Contains(replacer))
                {
                    text = text.Replace(replacer, placeholder.Value);
                }
            }

            return text;
        }
        
        /// <summary>
        /// A missing bound on either side counts as a valid range; only two given bounds are
        /// compared.
        /// </summary>
        public bool CheckDateRange(string startYear, string endYear)
        {
            if (string.IsNullOrEmpty(startYear) || string.IsNullOrEmpty(endYear))
            {
                return true;
            }
            return startYear.IsLessThanOrEqual(endYear);
        }

        /// <summary>
        /// Only the text before the first dot is used. Its last underscore segment is the date, and
        /// the segments before it must equal the template's segments at the same positions.
        /// Example: "Buchungen_20230401.csv" against "Buchungen_{datev_year}.csv" compares
        /// "Buchungen" with "Buchungen", then requires "20230401" to be in dates.
        /// </summary>
        public bool IsDataExtractionTargetFile(string fileName, string templateFileName, string[] dates)
        {
            var fileContent = fileName.Split('.').First();
            var fileDate = fileContent.Split('_').Last();
            var fileItems = fileContent.Split('_', StringSplitOptions.RemoveEmptyEntries).SkipLast(1).ToArray();

            var templateFileContent = templateFileName.Split('.').First();
            var templateFileItems = templateFileContent.Split('_', StringSplitOptions.RemoveEmptyEntries).ToArray();

            for (int i = 0; i < fileItems.Length; i++)
            {
                if (fileItems[i] != templateFileItems[i])
                {
                    return false;
                }
            }

            return dates.Contains(fileDate);
        }

        /// <summary>
        /// The status code from the process service is returned unchanged, alongside the caller's
        /// details, so a result can be traced back to its company, year and script file.
        /// </summary>
        public async Task<DatevProcessExecutionResult> RunDatevProcess(string fileName, string arguments, DatevProcessExecutionDetails details, CancellationToken cancellationToken)
        {
            var result = new DatevProcessExecutionResult
            {
                StatusCode = await _systemProcessService.RunProcess(fileName, arguments, cancellationToken),
                ExecutionDetails = details
            };
            
            return result;
        }

    }
}
