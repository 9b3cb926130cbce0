/*
 * Runs the DATEV file-processing pipeline step. It validates the step's date range. Then, for each
 * company of the configured data source, it deletes existing target-table rows for the fiscal
 * years in range and bulk-loads the matching extracted CSV files. It can also import the per-year
 * KostSt.mdb databases found in the staging folder. StartStep stores the run's credentials,
 * execution ID, cancellation source and step in fields that the later helpers read for logging and
 * cancellation, so it must be called first. The phases run strictly in order, with cancellation
 * checkpoints between them, and each phase writes progress lines to the pipeline step log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RENLAREL.Models.Integration.BulkLoad;
using RENLAREL.Models.Integration.Companies;
using System.IO;
using RENLAREL.Models;
using RENLAREL.Models.Integration.StepDetails;
using RENLAREL.Extensions;
using RENLAREL.DTOs.Integration.DataSource;
using RENLAREL.Services.Integration.BulkLoad;
using System.Globalization;
using Serilog;
using RENLAREL.Models.Integration.DataSources;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Services.Integration.DataSources;
using RENLAREL.Services.Integration.Pipelines;

namespace RENLAREL.Services.Integration.Pipeline
{
    /// <summary>
    /// Pipeline step handler for DATEV exports; ThrowIfCancellationRequested and CurrentTimestamp
    /// are inherited from the base class and used throughout the phases below.
    /// </summary>
    public class DatevFileProcessService
        : PipelineStepServiceBase, IProcessService
    {
        private readonly IDataSourceService _dataSourceService;
        private readonly IPipelineStepLogService _pipelineStepLogService;
        private readonly IClusterConnector _clusterConnector;
        private readonly IUserPreferenceService _userPreferenceService;
        private readonly IDatevService _datevService;
        private readonly IProgramDataService _programDataService;
        private readonly IBulkLoader _bulkLoader;
        private readonly IResponseService _responseService;

        /// <summary>
        /// Per-run state set by StartStep and read by the private helpers for log entries and
        /// cancellation; each StartStep call overwrites it, so an instance carries one run at a
        /// time.
        /// </summary>
        private ConnectionCredentials _connectionCredentials;
        private CancellationTokenSource _cancellationTokenSource;
        private PipelineStep _step;
        private string _executionID;

        /// <summary>
        /// File name looked for inside each WJ* fiscal-year directory; it is also shown in the Kost
        /// log messages.
        /// </summary>
        private readonly string _kostMdbFile = "KostSt.mdb";
        
        /// <summary>
        /// Only the pipeline log service goes to the base class; the other services are kept for
        /// the phases below.
        /// </summary>
        public DatevFileProcessService(
            IPipelineLogService pipelineLogService,
            IPipelineStepLogService pipelineStepLogService,
            IClusterConnector clusterConnector,
            IUserPreferenceService userPreferenceService,
            IDataSourceService dataSourceService,
            IDatevService datevService,
            IProgramDataService programDataService,
            IBulkLoader bulkLoader,
            IResponseService responseService)
            : base(pipelineLogService)
        {
            _pipelineStepLogService = pipelineStepLogService;
            _dataSourceService = dataSourceService;
            _datevService = datevService;
            _programDataService = programDataService;
            _bulkLoader = bulkLoader;
            _responseService = responseService;
            _clusterConnector = clusterConnector;
            _userPreferenceService = userPreferenceService;
        }
        /// <summary>
        /// Validates and defaults the step details, runs ProcessFiles and maps its status code onto
        /// the execution status text. Validation failures and any phase failure surface as
        /// exceptions, not as a status.
        /// </summary>
        public async Task<PipelineExecutionResult> StartStep(PipelineStep step, ConnectionCredentials connectionCredentials, string executionID, CancellationTokenSource cancellationToken)
        {
            _executionID = executionID;
            _cancellationTokenSource = cancellationToken;
            _connectionCredentials = connectionCredentials;
            _step = step;

            PipelineExecutionResult result = new PipelineExecutionResult();

            // Throws when StepDetails is null or of any other type, since the pattern match needs
            // a DatevFileProcessStepDetails.
            if (step.StepDetails is not RENLAREL.Models.Integration.StepDetails.DatevFileProcessStepDetails etlStepDetails)
            {
                Log.Error($"DATEV File Process step details of step {step.StepName} are empty.");
                throw new ApplicationException($"DATEV File Process step details of step {step.StepName} are empty.");
            }

            // Missing dates default to the whole current UTC year; the defaults are written back
            // onto the step's own details object, so anything that reads it later sees them.
            if (string.IsNullOrEmpty(etlStepDetails.StartDate))
            {
                etlStepDetails.StartDate = SetDateToCurrentYear(1, 1);
            }

            if (string.IsNullOrEmpty(etlStepDetails.EndDate))
            {
                etlStepDetails.EndDate = SetDateToCurrentYear(12, 31);
            }


            // The range check runs after defaulting, so a step with no dates is checked against
            // the full current year.
            if (_datevService.CheckDateRange(etlStepDetails.StartDate, etlStepDetails.EndDate) == false)
            {
                Log.Error($"An incorrect date range was entered in step {step.StepName}.");
                throw new ApplicationException($"An incorrect date range was entered in step {step.StepName}.");
            }

            // Cancellation checkpoint before any data is deleted or loaded.
            await ThrowIfCancellationRequested(_connectionCredentials, _executionID, _cancellationTokenSource);

            var httpResponseStatusCode = await ProcessFiles(connectionCredentials, step, etlStepDetails);

            // ProcessFiles only returns on completion, with 200; failures arrive as exceptions, so
            // the chosen text depends on how IsSuccessStatusCode treats that value.
            result.ExecutionStatus = _responseService.IsSuccessStatusCode(httpResponseStatusCode) ? "Finished" : "Finished (with errors)";

            return result;
        }


        /// <summary>
        /// Loads the data source, its companies and the extraction templates once. It then runs the
        /// target-table delete, the CSV transfer and, if requested, the Kost import in that order,
        /// checking for cancellation between them. Because the delete comes first, rows for the
        /// years in range are cleared before new rows arrive.
        /// </summary>
        private async Task<int> ProcessFiles(ConnectionCredentials connectionCredentials, PipelineStep step, DatevFileProcessStepDetails stepDetails)
        {
            try
            {
                var dataSource = await _dataSourceService.GetDataSource(connectionCredentials, stepDetails.DataSourceID);

                // Companies and templates are materialised into lists because each later phase
                // enumerates them again, per company or per year.
                List<Company> companies = await _datevService
                    .GetCompanies(connectionCredentials, step, dataSource.DataSourceID)
                    .ToListAsync();

                List<KrexpFile> commandTemplates = await _datevService
                    .GetDataExtractionScriptTemplates(connectionCredentials, step.ModuleID)
                    .ToListAsync();

                // One timeout value from the user preferences is shared by every SQL command and
                // bulk load in this run.
                int executionTimeoutInSec = _userPreferenceService.GetIntegrationTimeoutInSeconds(connectionCredentials);

                await ThrowIfCancellationRequested(_connectionCredentials, _executionID, _cancellationTokenSource);

                await DeleteFromTargetTables(connectionCredentials, stepDetails, dataSource, companies, commandTemplates, executionTimeoutInSec);

                await ThrowIfCancellationRequested(_connectionCredentials, _executionID, _cancellationTokenSource);

                await TransferData(connectionCredentials, dataSource, stepDetails, companies, commandTemplates, executionTimeoutInSec);

                await ThrowIfCancellationRequested(_connectionCredentials, _executionID, _cancellationTokenSource);

                if (stepDetails.QueryKostDb)
                {
                    await QueryKostMDBFiles(connectionCredentials, dataSource, step, stepDetails, companies, executionTimeoutInSec);
                }

                await _pipelineStepLogService.UpdatePipelineStepLogMessage(_connectionCredentials, _executionID, _step.PipelineID, _step.StepID, $"\n{CurrentTimestamp} - Data from Kost.mdb files has been successfully imported.", false);

                await ThrowIfCancellationRequested(_connectionCredentials, _executionID, _cancellationTokenSource);
            }
            catch (Exception exception)
            {
                // Logged here and rethrown with a bare throw, so the original stack trace reaches
                // StartStep's caller.
                Log.Error(exception, "Error in DATEV File Process step: ");
                throw;
            }

            return 200;
        }

        /// <summary>
        /// Fills each template's delete command and executes it on the cluster for every company,
        /// every fiscal-year value the service reports for that company in the date range, and
        /// every template. For example, 2 companies, 3 years and 4 templates give 24 commands, run
        /// one after another.
        /// </summary>
        private async Task DeleteFromTargetTables(ConnectionCredentials connectionCredentials, DatevFileProcessStepDetails stepDetails, DataSource dataSource, IEnumerable<Company> companies, IEnumerable<KrexpFile> templateFiles, int executionTimeoutInSec)
        {
            // The client list is fetched once and reused for each company's year lookup.
            var mandantenListeClients = (await _datevService.FetchMandantenListeData(connectionCredentials, dataSource.DataSourceID)).ToList();

            foreach (var company in companies)
            {
                var yearsWithPlaceholder = _datevService.GetDatesInRangeForCompany(company, mandantenListeClients, stepDetails.StartDate, stepDetails.EndDate);

                foreach (var year in yearsWithPlaceholder)
                {
                    foreach (var templateFile in templateFiles)
                    {
                        // Fixed placeholders are replaced first, with the year string going into
                        // {Wirtschaftsjahr}; whatever placeholders remain are then handed to
                        // ReplacePlaceholders together with the template's Defaults.
                        var content = templateFile.DeleteCommand
                            .Replace("{targetTable}", templateFile.TargetTable)
                            .Replace("{DataSourceID}", dataSource.DataSourceID)
                            .Replace("{CompanyID}", company.CompanyID)
                            .Replace("{Wirtschaftsjahr}", year);

                        var replaced = _datevService.ReplacePlaceholders(content, templateFile.Defaults);
                        await _clusterConnector.ExecuteNonQueryAsync(connectionCredentials, replaced, executionTimeoutInSec, _cancellationTokenSource.Token);
                    }
                }
            }

            await _pipelineStepLogService.UpdatePipelineStepLogMessage(_connectionCredentials, _executionID, _step.PipelineID, _step.StepID, $"\n{CurrentTimestamp} - The data contained in the target table was successfully deleted based on the date range.", false);
        }

        /// <summary>
        /// For each company, asks the service for the extracted files of all template target names
        /// within the date range. It then bulk-loads each file whose name begins with a template's
        /// base name into that template's target table.
        /// </summary>
        private async Task TransferData(ConnectionCredentials connectionCredentials, DataSource dataSource, DatevFileProcessStepDetails stepDetails, IEnumerable<Company> companies, IEnumerable<KrexpFile> templateFiles, int timeoutInSec)
        {
            // The connection string is built once and reused for every bulk load in this phase.
            string sqlConnectionString = _clusterConnector.GetConnectionString(connectionCredentials, null);

            foreach (var company in companies)
            {
                var resultingFiles = await _datevService.GetDataExtractionFiles(connectionCredentials, stepDetails.DataSourceID, company, templateFiles.Select(template => template.TargetFileName),
                    stepDetails.StartDate, stepDetails.EndDate);

                foreach (var templateFile in templateFiles)
                {
                    // The base name is the part before the first dot with the {datev_year} marker
                    // removed. A target name X_{datev_year}.csv yields the prefix X_, which then
                    // matches files such as X_2021.csv.
                    var fileNameWithoutPlaceholder = templateFile.TargetFileName.Split('.')[0]
                        .Replace("{datev_year}", "");

                    var filesToProcess = resultingFiles.Where(path => Path.GetFileName(path).StartsWith(fileNameWithoutPlaceholder));

                    foreach (var file in filesToProcess)
                    {
                        var fileName = Path.GetFileName(file);

                        try
                        {
                            await _pipelineStepLogService.UpdatePipelineStepLogMessage(_connectionCredentials, _executionID, _step.PipelineID, _step.StepID, $"\n{CurrentTimestamp} - Bulk copy operation for company {company.CompanyID} and file {fileName} was started.", false);

                            // The fiscal year is the last underscore-separated part of the file
                            // name without extension: X_2021.csv gives 2021, stored as an int. A
                            // non-numeric suffix makes int.Parse throw, and the catch below
                            // rewraps that with the file name.
                            string year = Path.GetFileNameWithoutExtension(file).Split('_').Last();

                            // Values passed to the bulk loader together with the file; their names
                            // match the placeholders filled by the delete commands in
                            // DeleteFromTargetTables.
                            Dictionary<string, object> @params = new Dictionary<string, object>
                            {
                                 { "DataSourceID", dataSource.DataSourceID },
                                 { "CompanyID", company.CompanyID },
                                 { "Wirtschaftsjahr", int.Parse(year) },
                            };

                            // Commits every 1000 rows and treats double quotes as field enclosure.
                            // A template without a FileDelimiter falls back to » as separator, and
                            // header handling follows the step's SkipHeaderRow setting. The file
                            // is opened here and handed to the loader as a reader.
                            var bulkLoadInformation = new BulkLoadInformation
                            {
                                SourceFileName = fileName,
                                CommitBatchSize = 1000,
                                FieldSeparator = templateFile.FileDelimiter ?? "»",
                                FilesHaveHeaderRow = stepDetails.SkipHeaderRow,
                                StreamReader = File.OpenText(file),
                                TargetTableConnectionString = sqlConnectionString,
                                TargetTableName = templateFile.TargetTable,
                                Enclosure = "\"",
                                Timeout = timeoutInSec
                            };

                            _bulkLoader.ExecuteBulkLoadForDatevCsvFile(bulkLoadInformation, @params);
                        }
                        catch (Exception exception)
                        {
                            // Any failure for this file, including opening it or parsing its year,
                            // becomes a new exception carrying the file name and the original
                            // message. That exception ends the transfer, so the remaining files
                            // are not loaded.
                            throw new Exception("Error during transfer data from file " + fileName + ": " + exception.Message);
                        }
                    }
                }
            }

            await _pipelineStepLogService.UpdatePipelineStepLogMessage(_connectionCredentials, _executionID, _step.PipelineID, _step.StepID, $"\n{CurrentTimestamp} - Data has been successfully imported.", false);
        }

        /// <summary>
        /// Builds the connection string and resolves the staging path once for the cluster. It then
        /// loads the Kost SQL templates for the step's module and processes the companies one at a
        /// time.
        /// </summary>
        private async Task QueryKostMDBFiles(ConnectionCredentials connectionCredentials, DataSource dataSource, PipelineStep step, DatevFileProcessStepDetails stepDetails, IEnumerable<Company> companies, int timeoutInSec)
        {
            string connectionString = _clusterConnector.GetConnectionString(connectionCredentials, null);

            string stagingPath = _programDataService.GetStagingPath(connectionCredentials.ServerName, connectionCredentials.ClusterName);

            var kostMDBFileTemplate = await _datevService
                .GetKostMDBFileTemplates(connectionCredentials, step.ModuleID)
                .ToListAsync();

            foreach(var company in companies)
            {
                await QueryKostPerCompany(connectionCredentials, dataSource, stepDetails, company, stagingPath, kostMDBFileTemplate, connectionString, timeoutInSec);
            }
        }

        private async Task QueryKostPerCompany(ConnectionCredentials connectionCredentials, DataSource dataSource, DatevFileProcessStepDetails stepDetails, Company company, string stagingPath, IEnumerable<DatevSqlFile> sqlFiles, string connectionString, int executionTimeoutSec)
        {
            // Expects the layout staging/DataSourceID/CompanyID/WJ<year>/KostSt.mdb;
            // Directory.GetDirectories throws if the company folder itself is missing.
            string companyDirectory = Path.Combine(stagingPath, dataSource.DataSourceID, company.CompanyID);

            string[] yearDirectories = Directory.GetDirectories(companyDirectory, "WJ*");

            foreach (string yearDirectory in yearDirectories)
            {
                // Name of the fiscal year directory, e.g. WJ2020; the year follows the "WJ" prefix
                string kostYearId = yearDirectory.Split('\\', StringSplitOptions.RemoveEmptyEntries).Last();

                // The digits after WJ are compared, through the string extensions, with the first
                // four characters of StartDate and EndDate, which are the year in the yyyyMMdd
                // form the defaults use. With a range from 2020 to 2021, WJ2019 is skipped while
                // WJ2020 and WJ2021 are processed. The WJ* pattern ensures at least two characters
                // for Substring(2).
                var yearMatches = kostYearId.Substring(2, kostYearId.Length - 2).IsGreaterThanOrEqual(stepDetails.StartDate.Substring(0, 4))
                                  && kostYearId.Substring(2, kostYearId.Length - 2).IsLessThanOrEqual(stepDetails.EndDate.Substring(0, 4));

                if (yearMatches)
                {
                    string kostPath = Path.Combine(yearDirectory, _kostMdbFile);

                    // A missing KostSt.mdb only logs a warning and skips that year; the remaining
                    // years and companies still run.
                    if (File.Exists(kostPath) == false)
                    {
                        Log.Warning($"File {kostPath} for company {company.CompanyID} does not exist.");
                    }
                    else
                    {
                        foreach (var templateFile in sqlFiles)
                        {

                            // Delete runs before insert for each template, so the company-year
                            // rows are cleared before the bulk copy. Here the year placeholder is
                            // {WirtschaftsjahrID}, and it receives the full directory name such as
                            // WJ2020, not the bare year.
                            await DeleteFromKostTable(connectionCredentials, dataSource, templateFile, company, kostYearId, executionTimeoutSec);
                            await InsertFromKostTable(connectionString, kostPath, dataSource, templateFile, company, kostYearId, executionTimeoutSec);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Logs the start, then fills the Kost template's delete command for one company and year
        /// directory the same way as the CSV delete and runs it with the run's cancellation token.
        /// </summary>
        private async Task DeleteFromKostTable(ConnectionCredentials connectionCredentials, DataSource dataSource, DatevSqlFile sqlQuery, Company company, string yearId, int executionTimeoutSec)
        {
            await _pipelineStepLogService.UpdatePipelineStepLogMessage(_connectionCredentials, _executionID, _step.PipelineID, _step.StepID, $"\n{CurrentTimestamp} - Delete command ({_kostMdbFile}) for company {company.CompanyID} and year {yearId} was started.", false);

            var preparedCommand = sqlQuery.DeleteCommand
             .Replace("{targetTable}", sqlQuery.TargetTable)
             .Replace("{DataSourceID}", dataSource.DataSourceID)
             .Replace("{CompanyID}", company.CompanyID)
             .Replace("{WirtschaftsjahrID}", yearId);

            var replaced = _datevService.ReplacePlaceholders(preparedCommand, sqlQuery.Defaults);
            await _clusterConnector.ExecuteNonQueryAsync(connectionCredentials, replaced, executionTimeoutSec, _cancellationTokenSource.Token);
        }

        /// <summary>
        /// Passes the database path and SQL template to the bulk loader along with the company-year
        /// parameters. Commits come every 500 rows, and the separator, enclosure and header
        /// settings are fixed here rather than taken from the template.
        /// </summary>
        private async Task InsertFromKostTable(string connectionString, string kostMDBFilePath, DataSource dataSource, DatevSqlFile sqlQuery, Company company, string yearId, int timeoutInSec)
        {
            await _pipelineStepLogService.UpdatePipelineStepLogMessage(_connectionCredentials, _executionID, _step.PipelineID, _step.StepID, $"\n{CurrentTimestamp} - Bulk copy operation ({_kostMdbFile}) for company {company.CompanyID} and year {yearId} was started.", false);

            Dictionary<string, object> @params = new Dictionary<string, object>
            {
                 { "DataSourceID", dataSource.DataSourceID },
                 { "CompanyID", company.CompanyID },
                 { "WirtschaftsjahrID", yearId },
            };

            var bulkLoadInformation = new BulkLoadInformation
            {
                SourceFileName = Path.GetFileName(kostMDBFilePath),
                CommitBatchSize = 500,
                FieldSeparator = "»",
                FilesHaveHeaderRow = false,
                TargetTableConnectionString = connectionString,
                TargetTableName = sqlQuery.TargetTable,
                Enclosure = "\"",
                Timeout = timeoutInSec
            };

           await _bulkLoader.ExecuteBulkLoadForDatevMDBFile(bulkLoadInformation, kostMDBFilePath, sqlQuery, @params);
        }

        /// <summary>
        /// Returns the given month and day of the current UTC year as an eight-digit yyyyMMdd
        /// string formatted with en-US culture; for example, month 12 and day 31 give the current
        /// year followed by 1231.
        /// </summary>
        private string SetDateToCurrentYear(int month, int day)
        {
            var year = DateTime.UtcNow.Year;

            var currentDateStart = new DateTime(year, month, day, 0, 0, 0);

            var currentDateStartFormatted = currentDateStart.ToString("yyyyMMdd", CultureInfo.GetCultureInfo("en-US"));

            return currentDateStartFormatted;
        }
    }
}
