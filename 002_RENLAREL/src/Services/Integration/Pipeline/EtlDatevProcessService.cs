/*
 * Runs one DATEV data-extraction pipeline step. StartStep checks the step details and the date
 * range, filling an empty end date with 31 December of the current UTC year. ExecuteDataExtraction
 * then runs a fixed sequence of stages, checking for cancellation between them: load the data
 * source, companies and script templates; make per-company staging folders; delete earlier output
 * for the date range; build the extraction commands; optionally run them with bounded concurrency;
 * save them to a script file; optionally copy KOST directories. StartStep stores the credentials,
 * execution ID, token source and step in fields that every helper reads for logging, so helpers
 * are only valid after StartStep has run, and an instance handles one execution at a time.
 */
namespace RENLAREL.Services.Integration.Pipeline
{
    using Serilog;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using RENLAREL.Core.Enum;
    using RENLAREL.Data.SqlServer.Repositories;
    using System.Dynamic;
    using ExcelDataReader;
    using RENLAREL.Services.Integration.Pipelines;
    using RENLAREL.Models.Integration.StepDetails;
    using RENLAREL.Models;
    using RENLAREL.Models.Integration.Pipelines;
    using RENLAREL.Services.Integration.DataSources;
    using RENLAREL.Helpers;
    using RENLAREL.Models.Integration.Datev;
    using RENLAREL.Models.Result;
    using RENLAREL.Models.Integration.Companies;
    using RENLAREL.Models.Integration.Companies.CompanyCustomValues;
    using System.IO;
    using RENLAREL.Data.SqlServer;
    using Azure.Storage.Files.Shares;
    using RENLAREL.Models.Integration.DataSource;
    using Company = RENLAREL.Models.Integration.Companies.Company;
    using DataSource = RENLAREL.Models.Integration.DataSources.DataSource;

    /// <summary>
    /// Manages Pipeline Process
    /// </summary>
    public class EtlDatevProcessService : PipelineStepServiceBase, IProcessService
    {
        #region Properties
        private readonly IDataSourceService _dataSourceService;
        private readonly IPipelineStepLogService _pipelineStepLogService;
        private readonly IProgramDataService _programDataService;
        private readonly IDatevService _datevService;
        private readonly IDataSourceResolver _dataSourceResolver;
        private readonly IResponseService _responseService;

        /// <summary>
        /// These four fields are assigned by StartStep, and the private helpers log and check
        /// cancellation through them rather than through their own parameters.
        /// </summary>
        private ConnectionCredentials _connectionCredentials;
        private CancellationTokenSource _cancellationTokenSource;
        private PipelineStep _step;
        private string _executionID;
        /// <summary>
        /// The file name written under the data source's staging folder by
        /// SaveDataExtractionCommand.
        /// </summary>
        private readonly string _datevDataExtractionScriptFile = "LocalDataExtraction.ps1";
        #endregion

        #region ctor
        public EtlDatevProcessService(
            IPipelineLogService pipelineLogService,
            IPipelineStepLogService pipelineStepLogService,
            IDataSourceService dataSourceService,
            IProgramDataService programDataService,
            IDatevService datevService,
            IDataSourceResolver dataSourceResolver,
            IResponseService responseService
            ) : base(pipelineLogService)
        {
            _pipelineStepLogService = pipelineStepLogService;
            _dataSourceService = dataSourceService;
            _programDataService = programDataService;
            _datevService = datevService;
            _dataSourceResolver = dataSourceResolver;
            _responseService = responseService;
        }
        #endregion

        #region public methods
        /// <summary>
        /// The status is "Finished" when the response service accepts the code from
        /// ExecuteDataExtraction, which either returns 200 or rethrows, so stage failures reach the
        /// caller as exceptions.
        /// </summary>
        public async Task<PipelineExecutionResult> StartStep(PipelineStep step,
            ConnectionCredentials connectionCredentials,
            string executionID,
            CancellationTokenSource cancellationToken)
        {
            _executionID = executionID;
            _cancellationTokenSource = cancellationToken;
            _connectionCredentials = connectionCredentials;
            _step = step;

            // The as cast yields null for step details of any other type, so such a step is
            // rejected the same way as one with no details.
            var stepDetails = step.StepDetails as EtlDatevStepDetails;
            if (stepDetails == null)
            {
                Log.Error("ETL step details of step " + step.StepName + " are empty.");
                throw new ApplicationException("ETL step details of step " + step.StepName + " are empty.");
            }

            // Filling the end date mutates the shared step details before the range check, so file
            // removal and KOST year filtering later use the defaulted date too.
            if (string.IsNullOrEmpty(stepDetails.EndDate))
            {
                SetEndDateToLastDayOfCurrentYear(stepDetails);
            }

            var checkDates = _datevService.CheckDateRange(stepDetails.StartDate, stepDetails.EndDate);
            if (!checkDates)
            {
                Log.Error("An incorrect date range was entered in step " + step.StepName + ".");
                throw new ApplicationException("An incorrect date range was entered in step " + step.StepName + ".");
            }

            PipelineExecutionResult result = new PipelineExecutionResult();

            // The token goes to the script processes, while the stage cancellation checks use the
            // stored CancellationTokenSource.
            var statusCode = await ExecuteDataExtraction(connectionCredentials, step, stepDetails, cancellationToken.Token);
            result.ExecutionStatus = _responseService.IsSuccessStatusCode(statusCode) ? "Finished" : "Finished (with errors)";

            return result;
        }

        public Task<int> TestStep(ConnectionCredentials connectionCredentials, PipelineStep step, CancellationTokenSource cancellationToken)
        {
            throw new NotImplementedException();
        }
        #endregion

        #region private methods
        /// <summary>
        /// The stage order matters: company folders exist before files are removed or copied into
        /// them, and old output for the range is deleted before new commands run. Any exception is
        /// logged and rethrown with the throw keyword, which keeps its stack trace, and the method
        /// returns 200 only when every stage completes.
        /// </summary>
        private async Task<int> ExecuteDataExtraction(
            ConnectionCredentials connectionCredentials,
            PipelineStep step,
            EtlDatevStepDetails stepDetails,
            CancellationToken cancellationToken
            )
        {
            try
            {
                DataSource dataSource = await _dataSourceService.GetDataSource(connectionCredentials, stepDetails.DataSourceID);
                // Resolves the stored connection JSON into DATEV settings, including the export
                // tool path, concurrency, data path and data source ID that later stages use.
                var datevDataSource = _dataSourceResolver.DeserializeDataSourceConnection(dataSource.SourceType, dataSource.ConnectionValuesJSON) as DatevDataSource;
                // Materialised with ToListAsync because several later stages enumerate the
                // companies in turn.
                List<RENLAREL.Models.Integration.Companies.Company> companies = await _datevService.GetCompanies(connectionCredentials, step, dataSource.DataSourceID).ToListAsync();
                // The templates are only used here to supply the target file names that
                // RemoveStagingFiles looks for.
                List<KrexpFile> commandTemplates = await _datevService.GetDataExtractionScriptTemplates(connectionCredentials, step.ModuleID).ToListAsync();

                await ThrowIfCancellationRequested(_connectionCredentials,
                   _executionID,
                   _cancellationTokenSource);
                await PrepareDirectoryStructure(connectionCredentials, dataSource.DataSourceID, companies);

                await ThrowIfCancellationRequested(_connectionCredentials,
                   _executionID,
                   _cancellationTokenSource);
                await RemoveStagingFiles(connectionCredentials, dataSource, stepDetails, commandTemplates, companies);

                await ThrowIfCancellationRequested(_connectionCredentials,
                    _executionID,
                    _cancellationTokenSource);
                // Commands are built even when direct execution is skipped, because they are still
                // written to the script file below.
                var scripts = await _datevService.GetDataExtractionCommands(connectionCredentials, step, stepDetails, datevDataSource, companies).ToListAsync();
                if (!stepDetails.SkipDirectExecution)
                {
                    await ExecuteScriptsInParalell(datevDataSource, scripts, cancellationToken);
                }
                await ThrowIfCancellationRequested(_connectionCredentials,
                    _executionID,
                    _cancellationTokenSource);
                // Runs whether or not the commands were executed, so the script file always
                // reflects the latest generated commands.
                await SaveDataExtractionCommand(connectionCredentials, dataSource.DataSourceID, scripts);

                await ThrowIfCancellationRequested(_connectionCredentials,
                    _executionID,
                    _cancellationTokenSource);
                // KOST directories are copied only when the step asks for it, after extraction and
                // script saving.
                if (stepDetails.CopyKostDb)
                {
                    await CopyKostMDBFiles(connectionCredentials, datevDataSource, stepDetails, companies);
                }

                await ThrowIfCancellationRequested(_connectionCredentials,
                    _executionID,
                    _cancellationTokenSource);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in ETL DATEV step: ");
                throw;
            }

            return 200;
        }

        /// <summary>
        /// Builds staging/&lt;dataSourceID&gt;/&lt;companyID&gt; for each company.
        /// DirectoryInfo.Create also makes any missing parent folders, and existing folders are
        /// left untouched.
        /// </summary>
        private async Task PrepareDirectoryStructure(ConnectionCredentials connectionCredentials, string dataSourceID, IEnumerable<RENLAREL.Models.Integration.Companies.Company> companies)
        {
            var stagingDirectoryInfo = new DirectoryInfo(_programDataService.GetStagingPath(connectionCredentials.ServerName, connectionCredentials.ClusterName));
            var datasourceFolder = new DirectoryInfo(Path.Combine(stagingDirectoryInfo.FullName, dataSourceID));
            foreach (var comp in companies)
            {
                var companyFolder = new DirectoryInfo(Path.Combine(datasourceFolder.FullName, comp.CompanyID));
                // Check if the directory exists and create it if it doesn't
                if (!companyFolder.Exists)
                {
                    companyFolder.Create();
                }
            }

            await _pipelineStepLogService.UpdatePipelineStepLogMessage(
               this._connectionCredentials,
               this._executionID,
               this._step.PipelineID,
               this._step.StepID,
               "\n" + this.CurrentTimestamp + " - Folder structure has been checked and updated.");
        }

        /// <summary>
        /// Runs the commands in a sliding window of at most Concurrency processes. It starts the
        /// first N, and each time one finishes it starts the next. For example, with 5 commands and
        /// Concurrency 2, commands 0 and 1 start and currentIndex is 2. Each completion starts
        /// command 2, then 3, then 4, reaching currentIndex 5, and the last tasks are then drained.
        /// A Concurrency of 0 makes Take start nothing, so the loop never runs.
        /// </summary>
        private async Task ExecuteScriptsInParalell(DatevDataSource datevDataSource, List<DatevPowerShellCommand> powerShellCommands, CancellationToken cancellationToken)
        {
            // Environment variables in the export path are expanded once and shared by every
            // process.
            string fullKrExportPath = EnvironmentHelper.ExpandSystemEnvironmentVariables(datevDataSource.KrExportPath);
            var max_concurrency = datevDataSource.Concurrency;
            var currentIndex = max_concurrency;
            var currentTasks = powerShellCommands.Take(max_concurrency).Select(command => Task.Run(async () =>
            {
                var result = await _datevService.RunDatevProcess(fullKrExportPath, command.Parameters, command.ExecutionDetails, cancellationToken);
                return result;
            })).ToList();

            while (currentTasks.Any())
            {
                // WhenAny returns whichever task finished first, and removing it keeps it from
                // being picked again.
                var completedTask = await Task.WhenAny(currentTasks);
                currentTasks.Remove(completedTask);
                // Awaiting the finished task rethrows its exception, so one failed process ends
                // the loop and the stage.
                var result = await completedTask;
                // The next command is started before logging, so the freed slot is reused straight
                // away.
                if (powerShellCommands.Count() > currentIndex)
                {
                    var command = powerShellCommands[currentIndex];
                    var newTask = Task.Run(async () =>
                    {
                        var result = await _datevService.RunDatevProcess(fullKrExportPath, command.Parameters, command.ExecutionDetails, cancellationToken);
                        return result;
                    });
                    currentTasks.Add(newTask);
                    currentIndex++;
                }

                // The log line names the company, file and year of the process that just finished,
                // not of the one just started.
                var executionDetails = result.ExecutionDetails;
                await _pipelineStepLogService.UpdatePipelineStepLogMessage(
                    this._connectionCredentials,
                    this._executionID,
                    this._step.PipelineID,
                    this._step.StepID,
                    $"\n{this.CurrentTimestamp} - Exporting {executionDetails.KrexpFile} from {executionDetails.CompanyName} ({executionDetails.FinancialYear}).");

                // Cancellation is checked after every completed process, not only between stages.
                await ThrowIfCancellationRequested(_connectionCredentials,
                    _executionID,
                    _cancellationTokenSource);
            }

            await _pipelineStepLogService.UpdatePipelineStepLogMessage(
                this._connectionCredentials,
                this._executionID,
                this._step.PipelineID,
                this._step.StepID,
                $"\n{this.CurrentTimestamp} - Total scripts executed: {currentIndex}");
        }


        /// <summary>
        /// For each company, asks the DATEV service which extraction files match the template
        /// target names and the date range. Only files that exist are deleted, and each deletion is
        /// logged. The parameter named step holds the step details.
        /// </summary>
        private async Task RemoveStagingFiles(ConnectionCredentials connectionCredentials, DataSource dataSource, EtlDatevStepDetails step, IEnumerable<KrexpFile> templateFiles, IEnumerable<Company> companies)
        {
            var stagingDirectoryInfo = new DirectoryInfo(_programDataService.GetStagingPath(connectionCredentials.ServerName, connectionCredentials.ClusterName));
            var folderPath = Path.Combine(stagingDirectoryInfo.FullName, dataSource.DataSourceID);

            // This is a lazy projection, re-evaluated each time the service enumerates it for a
            // company.
            IEnumerable<string> targetFileNames = templateFiles.Select(templateFile => templateFile.TargetFileName);

            foreach (var comp in companies)
            {
                var companyFolder = Path.Combine(folderPath, comp.CompanyID);
                var filesToRemove = await _datevService.GetDataExtractionFiles(connectionCredentials,
                    dataSource.DataSourceID,
                    comp,
                    targetFileNames,
                    step.StartDate,
                    step.EndDate);

                foreach (var filePath in filesToRemove)
                {
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                        await _pipelineStepLogService.UpdatePipelineStepLogMessage(
                            this._connectionCredentials,
                            this._executionID,
                            this._step.PipelineID,
                            this._step.StepID,
                            "\n" + this.CurrentTimestamp + " - File deleted: " + filePath);
                    }
                }
            }
        }

        /// <summary>
        /// Writes one entry per command: the quoted command followed by its parameters. Each entry
        /// ends in "\n\n" and WriteAllLinesAsync adds its own line break, which puts blank lines
        /// between entries. Any existing file is overwritten.
        /// </summary>
        private async Task SaveDataExtractionCommand(ConnectionCredentials connectionCredentials, string dataSourceID, IEnumerable<PowerShellCommand> commands)
        {
            var stagingDirectoryInfo = new DirectoryInfo(_programDataService.GetStagingPath(connectionCredentials.ServerName, connectionCredentials.ClusterName));
            var scriptFilePath = Path.Combine(stagingDirectoryInfo.FullName, dataSourceID, _datevDataExtractionScriptFile);
            await File.WriteAllLinesAsync(scriptFilePath, commands.Select(command => $"\"{command.Command}\"{command.Parameters}\n\n"));
            await _pipelineStepLogService.UpdatePipelineStepLogMessage(
               this._connectionCredentials,
               this._executionID,
               this._step.PipelineID,
               this._step.StepID,
               "\n" + this.CurrentTimestamp + " - The file containing the script was successfully saved.");
        }

        /// <summary>
        /// For each company, copies the year directories from its KOST path into the company's
        /// staging folder. The path is the company's own KostPath, or the data source's DataPath
        /// when that is blank. Companies without custom values or without any path are logged and
        /// skipped, not treated as errors.
        /// </summary>
        private async Task CopyKostMDBFiles(ConnectionCredentials connectionCredentials, DatevDataSource dataSource, EtlDatevStepDetails stepDetails, IEnumerable<Company> companies)
        {
            var stagingDirectoryInfo = new DirectoryInfo(_programDataService.GetStagingPath(connectionCredentials.ServerName, connectionCredentials.ClusterName));

            foreach (var company in companies)
            {
                if (company.CustomValues == null)
                {
                    await _pipelineStepLogService.UpdatePipelineStepLogMessage(
                        this._connectionCredentials,
                        this._executionID,
                        this._step.PipelineID,
                        this._step.StepID,
                        $"\n{this.CurrentTimestamp} - The company {company.CompanyID} does not have a defined path for the KOST.mdb files.");
                    continue;
                }

                var krExportCompanyCustomValues = company.CustomValues as KrExportCompanyCustomValues;
                // A blank company path falls back to the data source path, and only when both are
                // empty is the company skipped.
                var kostPath = string.IsNullOrWhiteSpace(krExportCompanyCustomValues!.KostPath) ? dataSource.DataPath : krExportCompanyCustomValues.KostPath;
                if (string.IsNullOrEmpty(kostPath))
                {
                    await _pipelineStepLogService.UpdatePipelineStepLogMessage(
                            this._connectionCredentials,
                            this._executionID,
                            this._step.PipelineID,
                            this._step.StepID,
                            $"\n{this.CurrentTimestamp} - The company {company.CompanyID} does not have a defined path for the KOST.mdb files.");
                    continue;
                }

                var targetPath = Path.Combine(stagingDirectoryInfo.FullName, dataSource.DataSourceID, company.CompanyID);
                // Only the year directories inside the step's start and end years are copied.
                var kostDirectories = GetKostDirectories(kostPath, stepDetails.StartDate, stepDetails.EndDate);

                foreach (var directory in kostDirectories)
                {
                    // Recursive copy that overwrites existing files, so rerunning the step
                    // refreshes the staged copies.
                    CopyDirectory(Path.Combine(kostPath, directory), Path.Combine(targetPath, directory), true);
                    await _pipelineStepLogService.UpdatePipelineStepLogMessage(
                        this._connectionCredentials,
                        this._executionID,
                        this._step.PipelineID,
                        this._step.StepID,
                        $"\n{this.CurrentTimestamp} - The folder {directory} has been successfully copied to the company {company.CompanyID} folder.");
                }
            }

            // This line is written after the loop even when every company was skipped.
            await _pipelineStepLogService.UpdatePipelineStepLogMessage(
                this._connectionCredentials,
                this._executionID,
                this._step.PipelineID,
                this._step.StepID,
                "\n" + this.CurrentTimestamp + " - The KOST.mdb files have been successfully copied.");
        }

        /// <summary>
        /// Lists the subdirectories of kostPath that match "WJ*" and keeps their last path segment,
        /// splitting on backslashes. A name is kept when characters 2–5 parse as a year within the
        /// bounds. Each bound is the first four characters of the yyyyMMdd date. For example, start
        /// "20210101" and end "20231231" keep WJ2021 to WJ2023 and drop WJ2020 and WJ2024.
        /// Substring needs at least six characters in each name and four in each non-null date.
        /// </summary>
        private IEnumerable<string> GetKostDirectories(string kostPath, string startDate, string endDate)
        {
            IEnumerable<string> kostDirectories = Directory.GetDirectories(kostPath, "WJ*").Select(directoryPath => directoryPath.Split("\\", StringSplitOptions.RemoveEmptyEntries).Last());
            // A null date gives null through ?., TryParse then fails, and that bound is simply not
            // applied.
            bool isValidStartDate = int.TryParse(startDate?.Substring(0, 4), out int startYear);
            bool isValidEndDate = int.TryParse(endDate?.Substring(0, 4), out int endYear);

            if (isValidStartDate)
            {
                // The filters are deferred and run when the caller enumerates the result, while
                // GetDirectories itself runs immediately.
                kostDirectories = kostDirectories.Where(name =>
                {
                    string yearPart = name.Substring(2, 4);
                    bool isValidFolderName = int.TryParse(yearPart, out int folderYear);

                    return isValidFolderName && folderYear >= startYear;
                });
            }

            if (isValidEndDate)
            {
                kostDirectories = kostDirectories.Where(name =>
                {
                    string yearPart = name.Substring(2, 4);
                    bool isValidFolderName = int.TryParse(yearPart, out int folderYear);

                    return isValidFolderName && folderYear <= endYear;
                });
            }

            return kostDirectories;
        }

        /// <summary>
        /// Copies a directory tree, overwriting files at the destination. A missing source throws
        /// DirectoryNotFoundException, which propagates up and fails the whole extraction.
        /// </summary>
        private void CopyDirectory(string sourceDir, string destinationDir, bool recursive)
        {
            // Get information about the source directory
            var dir = new DirectoryInfo(sourceDir);

            // Check if the source directory exists
            if (!dir.Exists)
                throw new DirectoryNotFoundException("Source directory not found: " + dir.FullName);

            // Cache directories before we start copying
            DirectoryInfo[] dirs = dir.GetDirectories();

            // Create the destination directory
            Directory.CreateDirectory(destinationDir);

            // Get the files in the source directory and copy to the destination directory
            foreach (FileInfo file in dir.GetFiles())
            {
                string targetFilePath = Path.Combine(destinationDir, file.Name);
                // The true argument overwrites an existing file with the same name.
                file.CopyTo(targetFilePath, true);
            }

            // If recursive and copying subdirectories, recursively call this method
            if (recursive)
            {
                foreach (DirectoryInfo subDir in dirs)
                {
                    string newDestinationDir = Path.Combine(destinationDir, subDir.Name);
                    // Each level makes its own destination folder before recursing, so nested
                    // targets need not exist beforehand.
                    CopyDirectory(subDir.FullName, newDestinationDir, true);
                }
            }
        }

        /// <summary>
        /// Builds the yyyyMMdd string for 31 December of the current UTC year, so year Y gives
        /// "Y1231". The fixed culture keeps the digits and the Gregorian calendar independent of
        /// the server's culture.
        /// </summary>
        private void SetEndDateToLastDayOfCurrentYear(EtlDatevStepDetails stepDetails)
        {
            int currentYear = DateTime.UtcNow.Year;
            DateTime lastDayOfCurrentYear = new DateTime(currentYear, 12, 31, 0, 0, 0);
            string formattedDate = lastDayOfCurrentYear.ToString("yyyyMMdd", System.Globalization.CultureInfo.GetCultureInfo("en-US"));

            stepDetails.EndDate = formattedDate;
        }

        #endregion
    }
}
