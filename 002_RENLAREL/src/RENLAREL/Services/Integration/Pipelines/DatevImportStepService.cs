using System.Text;
using RENLAREL.Helpers;
using RENLAREL.Models;
using RENLAREL.Models.Integration.BulkLoad;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails.DatevImportStepDetails;
using RENLAREL.Services.Integration.BulkLoad;
using RENLAREL.Services.Integration.DataSources;

namespace RENLAREL.Services.Integration.Pipelines
{
    /// <summary>
    /// The "DatevImport" step: for the selected companies of the Mandantenliste and each year of the extraction period,
    /// exports the DATEV data with KRExport (DATEV direct) or takes the exported files from a folder or Azure storage,
    /// and loads each file into integration.tDatev_&lt;format&gt; of the cluster.
    /// </summary>
    public class DatevImportStepService : PipelineStepServiceBase<DatevImportStepDetails>
    {
        private readonly IDatevDirectService _datevDirectService;
        private readonly IFileBulkExecutor _fileBulkExecutor;
        private readonly ISystemProcessService _systemProcessService;
        private readonly IConfigurationService _configurationService;
        private readonly IUserPreferenceService _userPreferenceService;

        public DatevImportStepService(
            IDatevDirectService datevDirectService,
            IFileBulkExecutor fileBulkExecutor,
            ISystemProcessService systemProcessService,
            IConfigurationService configurationService,
            IPipelineLogService pipelineLogService,
            IPipelineStepLogService pipelineStepLogService,
            IUserPreferenceService userPreferenceService)
            : base(pipelineLogService, pipelineStepLogService, userPreferenceService)
        {
            _datevDirectService = datevDirectService;
            _fileBulkExecutor = fileBulkExecutor;
            _systemProcessService = systemProcessService;
            _configurationService = configurationService;
            _userPreferenceService = userPreferenceService;
        }

        public override async Task<PipelineExecutionResult> StartStep(PipelineStep step, ConnectionCredentials connectionCredentials,
            string executionID, CancellationTokenSource cancellationTokenSource)
        {
            var result = await base.StartStep(step, connectionCredentials, executionID, cancellationTokenSource);

            var (startYear, endYear) = _datevDirectService.VerifyExtractionPeriod(_stepDetails);
            var companies = (await _datevDirectService.GetCompaniesFromMandantenlisteFile(_connectionCredentials, _stepDetails, _cancellationTokenSource.Token))
                .Where(c => _stepDetails.SelectedCompanies.Contains(c.CompanyID))
                .GroupBy(c => c.CompanyID)
                .Select(g => g.First())
                .ToList();

            await PostPipelineStepLog($"Importing {companies.Count} companies for the years {startYear} to {endYear}");

            var folder = GetSourceFolder();
            var targetConnectionString = _configurationService.GetConnectionString(_connectionCredentials.ServerName, _connectionCredentials.ClusterName);
            var bulkCopyOptions = await _userPreferenceService.GetBulkCopyOptions(_connectionCredentials);
            var failures = 0;

            foreach (var company in companies)
            {
                for (var year = int.Parse(startYear); year <= int.Parse(endYear); year++)
                {
                    foreach (var exportFormat in Enum.GetValues<DatevImportStepDetails.DatevExportFormat>())
                    {
                        await ThrowIfCancellationRequested();

                        var fileName = DatevDirectService.GetCompanyFileName(exportFormat, company, year.ToString());
                        var filePath = _stepDetails.DatevSourceType == "AzureStorage"
                            ? (string.IsNullOrEmpty(folder) ? fileName : $"{folder.TrimEnd('/')}/{fileName}")
                            : Path.Combine(folder, fileName);

                        try
                        {
                            if (_stepDetails.DatevSourceType == "DatevDirect")
                            {
                                await ExportCompany(exportFormat, company, year.ToString(), filePath);
                            }

                            using var reader = await _datevDirectService.GetStreamReaderToFile(_stepDetails, filePath);
                            await _fileBulkExecutor.ExecuteBulkLoadOfDatevCsvFile(_connectionCredentials, _step, _executionID, new BulkLoadInformation
                            {
                                SourceFileName = fileName,
                                FilePath = filePath,
                                StreamReader = reader,
                                Encoding = Encoding.UTF8,
                                FieldSeparator = ";",
                                Enclosure = "\"",
                                FilesHaveHeaderRow = true,
                                CommitBatchSize = bulkCopyOptions.BatchSize,
                                Timeout = _executionTimeoutInSec,
                                TargetTableConnectionString = targetConnectionString,
                                TargetTableName = $"integration.tDatev_{exportFormat}"
                            });
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception e)
                        {
                            failures++;
                            await PostPipelineStepLog($"{fileName}: {e.Message}", PipelineStepLogLevel.ERROR);
                        }
                    }
                }
            }

            if (failures == 0 && _stepDetails.DatevSourceType == "AzureStorage")
            {
                await _datevDirectService.DeleteAzureSourceFiles(_stepDetails);
            }

            result.ExecutionStatus = failures == 0 ? "Success" : "Error";
            return result;
        }

        private string GetSourceFolder()
        {
            return _stepDetails.DatevSourceType switch
            {
                "DatevDirect" => _stepDetails.StagingFolderPath,
                "AzureStorage" => _stepDetails.AzureStorageConnectionDetails?.Subfolder ?? string.Empty,
                _ => _stepDetails.PathToFiles
            };
        }

        private async Task ExportCompany(DatevImportStepDetails.DatevExportFormat exportFormat, MandantenlisteCompany company, string year, string filePath)
        {
            var arguments = _datevDirectService.GetCompanyExecutionCommand(exportFormat, company, string.Empty, _stepDetails.StagingFolderPath, year);
            var exitCode = await _systemProcessService.RunProcess(
                EnvironmentHelper.ExpandSystemEnvironmentVariables(_stepDetails.KrExportPath), arguments, _cancellationTokenSource.Token);

            if (exitCode != 0)
            {
                throw new InvalidOperationException($"KRExport ended with code {exitCode}. {await _datevDirectService.GetProtocolFileLog(filePath)}");
            }
        }
    }
}
