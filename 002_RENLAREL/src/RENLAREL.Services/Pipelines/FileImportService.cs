/*
 * Runs a pipeline step that bulk-loads files into a SQL table, and provides the helpers used while
 * designing that step. The files come from a local folder or from Azure Blob or File storage.
 * StartStep runs in a fixed order: base setup, archive path expansion, validation, optional
 * PreSQL, optional truncation, bulk load of the selected files, then optional PostSQL. It checks
 * for cancellation before the load and before PostSQL. The design-time helpers share one path: a
 * file preview marks which files match the step's file-name pattern, the first selected file
 * supplies the column names, and those names feed the generated CREATE TABLE statement. Inherited
 * fields such as _step, _stepDetails, _connectionCredentials and _cancellationTokenSource are read
 * by StartStep and its private helpers, so base.StartStep must run before them.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Azure.Storage.Blobs.Models;
using CsvHelper;
using CsvHelper.Configuration;
using ExcelDataReader;
using FluentValidation;
using FluentValidation.Results;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json.Linq;
using RENLAREL.Exceptions;
using RENLAREL.Extensions;
using RENLAREL.Models;
using RENLAREL.Models.Integration;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails;
using RENLAREL.Models.Integration.StepDetails.FileImportStepDetails;
using RENLAREL.Services.AzureStorage;
using RENLAREL.Services.Excel;
using RENLAREL.Services.Integration.BulkLoad;
using RENLAREL.Validators;
using RENLAREL.Validators.Integration.StepDetails;
using Serilog;

namespace RENLAREL.Services.Integration.Pipelines
{
    /// <summary>
    /// Runs the file-import step and serves preview, column-derivation and table-creation requests.
    /// The base class is typed on FileImportStepDetails, which is why _stepDetails below already
    /// has the file-import shape.
    /// </summary>
    public class FileImportService : PipelineStepServiceBase<FileImportStepDetails>, IFileImportService, IProcessService
    {
        /// <summary>
        /// Does the actual row loading for both local and Azure files. This class only decides
        /// which files go to it and what SQL runs around it.
        /// </summary>
        private readonly IFileBulkExecutor _fileBulkExecutor;
        /// <summary>
        /// Every SQL statement here goes through this connector: table existence checks,
        /// CREATE/DROP, truncation, queries, and Pre/PostSQL.
        /// </summary>
        private readonly IClusterConnector _clusterConnector;
        /// <summary>
        /// All local directory and file access goes through this abstraction. The constructor that
        /// takes it can therefore supply any implementation, while the shorter constructor always
        /// uses the real FileSystem.
        /// </summary>
        private readonly IFileSystem _fileSystem;
        private readonly IAzureBlobStorageService _azureBlobStorageService;
        private readonly IAzureFileStorageService _azureFileStorageService;
        private readonly IAzureStorageService _azureStorageService;
        private readonly IUtilsService _utilsService;
        private readonly IExcelService _excelService;
        private readonly IGlobalParametersService _globalParametersService;
        private readonly IPipelineValidationService _pipelineValidationService;

        /// <summary>
        /// Full constructor that receives every dependency, including the file-system abstraction.
        /// It passes the logging and user-preference services to the base class.
        /// </summary>
        public FileImportService(
            IFileBulkExecutor fileBulkExecutor,
            IPipelineLogService pipelineLogService,
            IClusterConnector clusterConnector,
            IAzureBlobStorageService azureBlobStorageService,
            IAzureFileStorageService azureFileStorageService,
            IAzureStorageService azureStorageService,
            IUtilsService utilsService,
            IUserPreferenceService userPreferenceService,
            IExcelService excelService,
            IGlobalParametersService globalParametersService,
            IPipelineStepLogService pipelineStepLogService,
            IFileSystem fileSystem,
            IPipelineValidationService pipelineValidationService
        ) : base(pipelineLogService, pipelineStepLogService, userPreferenceService)
        {
            _fileBulkExecutor = fileBulkExecutor;
            _clusterConnector = clusterConnector;
            _fileSystem = fileSystem;
            _utilsService = utilsService;
            _excelService = excelService;
            _azureBlobStorageService = azureBlobStorageService;
            _azureFileStorageService = azureFileStorageService;
            _azureStorageService = azureStorageService;
            _globalParametersService = globalParametersService;
            _pipelineValidationService = pipelineValidationService;
        }

        /// <summary>
        /// Convenience constructor without a file system. Its parameters list
        /// pipelineStepLogService before globalParametersService, the reverse of the full
        /// constructor, and the chained call reorders them to match.
        /// </summary>
        public FileImportService(
            IFileBulkExecutor fileBulkExecutor,
            IPipelineLogService pipelineLogService,
            IClusterConnector clusterConnector,
            IAzureBlobStorageService azureBlobStorageService,
            IAzureFileStorageService azureFileStorageService,
            IAzureStorageService azureStorageService,
            IUtilsService utilsService,
            IUserPreferenceService userPreferenceService,
            IExcelService excelService,
            IPipelineStepLogService pipelineStepLogService,
            IGlobalParametersService globalParametersService,
            IPipelineValidationService pipelineValidationService
        ) : this(fileBulkExecutor, pipelineLogService, clusterConnector, azureBlobStorageService, azureFileStorageService, azureStorageService, utilsService, userPreferenceService, excelService, globalParametersService, pipelineStepLogService, new FileSystem(), pipelineValidationService)
        {
        }

        /// <summary>
        /// Executes the step end to end. Any failure throws, so the result reaches "Success" only
        /// if every stage completes.
        /// </summary>
        public override async Task<PipelineExecutionResult> StartStep(PipelineStep step, ConnectionCredentials connectionCredentials, string executionID, CancellationTokenSource cancellationTokenSource)
        {
            // The code below reads inherited fields (_step, _stepDetails, _connectionCredentials,
            // _executionTimeoutInSec) rather than the parameters, so this base call has to happen
            // first.
            var result = await base.StartStep(step, connectionCredentials, executionID, cancellationTokenSource);

            // Computed once here and passed to the bulk executor for both the local and the Azure
            // branch.
            var connectionString = _clusterConnector.GetConnectionString(_connectionCredentials);

            // Without step details there is nothing to import, so the step fails before any SQL or
            // file access happens.
            var stepDetails = _stepDetails;
            if (stepDetails == null)
            {
                Log.Error("Empty step details in the process step " + _step.StepName);
                throw new RenlarelException("Empty step details in the process step " + _step.StepName);
            }

            // The <format> tokens are expanded before validation, so the validator and the bulk
            // executor both see the final folder. A path that is not blank also gets a trailing
            // directory separator.
            stepDetails.ArchiveFolderPath = FormatArchivePath(stepDetails.ArchiveFolderPath);
            // The validator runs against the whole step using a payload fetched from the
            // connection. It throws one RenlarelException containing the combined validation
            // messages.
            var payload = await _pipelineValidationService.GetValidationPayload(connectionCredentials);
            ValidateStepDetails(_step, payload);

            // Gives a cancellation a chance to stop the step before any statement changes the
            // target database.
            await ThrowIfCancellationRequested();

            // PreSQL is optional; a blank or whitespace-only script is skipped. The script goes
            // through the global-parameter helper below before it runs.
            if (!String.IsNullOrWhiteSpace(stepDetails.PreSql))
            {
                await PostPipelineStepLog("Executing PreSQL script", PipelineStepLogLevel.DEBUG);
                await ExecuteNonQueryAsync(_connectionCredentials, stepDetails.PreSql, "PreSql", _executionTimeoutInSec);
                await PostPipelineStepLog("PreSQL script execution has finished", PipelineStepLogLevel.DEBUG);
            }

            // The flag is compared with true, so both false and an unset value leave the existing
            // rows in place.
            if (stepDetails.TruncateTargetTable == true)
                await TruncateTargetTable(_connectionCredentials, stepDetails.TableName);

            // Local files are selected by the file-name search pattern alone. The number 1000 is
            // passed to the bulk executor in both branches.
            if (stepDetails.IsLocalFileSystem == true)
            {
                var filesToImport = GetFilteredFilesOfLocalFolder(stepDetails);
                await _fileBulkExecutor.ExecuteBulkLoadOfLocalFiles(connectionCredentials, step, executionID, connectionString, 1000, filesToImport, stepDetails);
            }
            else
            {
                // The Azure preview lists every candidate file, and only the ones marked
                // IsSelected are loaded. When FileName is empty, every listed file counts as
                // selected.
                var filesToImport = await GetAzureImportFilesPreview(stepDetails);
                var filesForBulkLoad = filesToImport.FindAll(file => file.IsSelected).Select(file => file.FilePath).ToList();
                await _fileBulkExecutor.ExecuteBulkLoadOfAzureStorageFiles(connectionCredentials, step, executionID, connectionString, 1000, stepDetails, filesForBulkLoad);
            }

            // Checked again after the load so that a cancellation during loading prevents PostSQL
            // from running.
            await ThrowIfCancellationRequested();

            // Postsql
            if (!String.IsNullOrWhiteSpace(stepDetails.PostSql))
            {
                await PostPipelineStepLog("Executing PostSQL script", PipelineStepLogLevel.DEBUG);
                await ExecuteNonQueryAsync(_connectionCredentials, stepDetails.PostSql, "PostSql", _executionTimeoutInSec);
                await PostPipelineStepLog("PostSQL script execution has finished", PipelineStepLogLevel.DEBUG);
            }

            // Reached only when every earlier stage finished without throwing.
            result.ExecutionStatus = "Success";
            return result;
        }

        /// <summary>
        /// Public entry for the local file list used by StartStep. It fails with a descriptive
        /// RenlarelException when the folder path is missing or the directory cannot be seen,
        /// before any pattern matching runs.
        /// </summary>
        public List<string> GetFilteredFilesOfLocalFolder(FileImportStepDetails stepDetails)
        {
            var folderPath = stepDetails.FolderPath;
            if (String.IsNullOrEmpty(folderPath))
            {
                Log.Error("Folder path in FileImportStep not set");
                throw new RenlarelException("Folder path in FileImportStep not set.");
            }
            
            if (!_fileSystem.Directory.Exists(folderPath))
            {
                Log.Error("Provided folder path {FolderPath} of the file import process step does not exist or the RENLARELService user has no permission to see it", folderPath);
                throw new RenlarelException($"Provided folder path {folderPath} of the data source does not exist or the RENLARELService user has no permission to see it.");
            }

            return FilterFilesToImport(stepDetails);
        }

        /// <summary>
        /// Converts the raw step JSON into step details, but only the Azure storage connection
        /// details are used for the test. The executor's string result is returned unchanged.
        /// </summary>
        public async Task<string> TestConnection(JObject stepData)
        {
            var stepDetails = stepData.ToObject<FileImportStepDetails>();
            var result = await _fileBulkExecutor.TestConnectionToAzureStorage(stepDetails.AzureStorageConnectionDetails);
            return result;
        }

        /// <summary>
        /// Returns every candidate file together with its IsSelected flag. Local folders and Azure
        /// storage are handled separately, and GetColumnNamesFromFile relies on this list.
        /// </summary>
        public async Task<List<ImportFilePreview>> GetSelectedImportFilesPreview(FileImportStepDetails stepDetails)
        {
            if (stepDetails.IsLocalFileSystem == true) 
            { 
                return GetLocalImportFilesPreview(stepDetails);
            }

            var importFilePreviews = await GetAzureImportFilesPreview(stepDetails);
            return importFilePreviews;
        }

        /// <summary>
        /// Creates, or recreates, the target table from the step's column definitions. A table that
        /// already exists is dropped first by the generated statement.
        /// </summary>
        public async Task CreateTargetTable(
            ConnectionCredentials connectionCredentials, 
            FileImportStepDetails stepDetails)
        {
            var tableName = stepDetails.TableName;

            if (string.IsNullOrEmpty(tableName))
            {
                Log.Error("Target table name is empty. Target table cannot be created");
                throw new RenlarelException("Target table name is empty. Target table cannot be created.");
            }

            // Only selected columns are checked, but the duplicate count covers every column,
            // selected or not, and ignores case. Selected "Id" together with unselected "ID"
            // fails. A selected column named "rowkey" in any casing also fails, because
            // GeneratePermanentColumns always adds RowKey.
            bool repeatedOrProtectedColumns = stepDetails.FileImportColumns.Any(column => column.ColumnSelected && (column.TargetColumnName.ToLowerInvariant() == "rowkey" ||
                                                    stepDetails.FileImportColumns.Count(col => col.TargetColumnName.ToLowerInvariant() == column.TargetColumnName.ToLowerInvariant()) > 1));
            if (repeatedOrProtectedColumns)
            {
                Log.Error("Column names are repeated or one of the columns has a protected name. Target table cannot be created");
                throw new RenlarelException($"Column names are repeated or one of the columns has a protected name. Target table cannot be created.");
            }

            // Both building and executing the statement sit inside the try, so an existence-check
            // failure is wrapped the same way as a CREATE failure.
            try
			{
				await _clusterConnector.ExecuteNonQueryAsync(connectionCredentials, await GetCreateTableStatement(connectionCredentials, stepDetails));
			}
			catch (Exception ex)
			{
				Log.Error(ex, "Error when creating target table for file import: {Message}", ex.Message);
                throw new RenlarelException($"Error when creating target table for file import: {ex.Message}");
			}
        }

        /// <summary>
        /// Runs the supplied script exactly as given. Unlike the private ExecuteNonQueryAsync, no
        /// global parameters are injected and no timeout is passed. Only null or empty is rejected,
        /// so a whitespace-only script reaches the connector.
        /// </summary>
        public async Task ExecuteSqlScript(ConnectionCredentials connectionCredentials, ExecuteSqlScriptModel executeSqlScriptModel)
        {
            var sqlQuery = executeSqlScriptModel.SqlQuery;

            if (string.IsNullOrEmpty(sqlQuery))
            {
                Log.Error("Provided script cannot be empty");
                throw new RenlarelException("Provided script cannot be empty");
            }

            try
            {
                await _clusterConnector.ExecuteNonQueryAsync(connectionCredentials, sqlQuery);
            }
            catch (Exception ex)
            {
                Log.Error("Error when creating target table for file import: {Message}", ex.Message);
                throw new RenlarelException($"Error when creating target table for file import: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds a statement such as "CREATE TABLE dbo.T (RowKey identity, columns..., CONSTRAINT
        /// [pk_dbo_T] PRIMARY KEY CLUSTERED ([RowKey]));". It is prefixed with a DROP when the
        /// table already exists.
        /// </summary>
        public async Task<string> GetCreateTableStatement(
            ConnectionCredentials connectionCredentials,
            FileImportStepDetails stepDetails)
        {
            StringBuilder createStatementBuilder = new StringBuilder();

            // Existence is checked when the statement is built, so the returned script always
            // replaces an existing table and its data.
            if (await _clusterConnector.TableExists(connectionCredentials, stepDetails.TableName))
            {
                createStatementBuilder.Append(GetDropTableCommand(stepDetails.TableName));
            }
            // Dots become underscores to form the constraint name, so "dbo.Import" gives
            // "pk_dbo_Import".
            var primaryKey = $"pk_{stepDetails.TableName.Replace(".", "_")}";
            createStatementBuilder.Append($"CREATE TABLE {stepDetails.TableName}\n(\n");
            createStatementBuilder.Append(GeneratePermanentColumns());
            // Explicit column definitions take priority. With none, every column is derived from
            // the first selected file as NVARCHAR(255).
            if (stepDetails.FileImportColumns != null && stepDetails.FileImportColumns.Count > 0)
            {
                createStatementBuilder.Append(CreateColumnsComplex(stepDetails));
            }
            else
            {
                createStatementBuilder.Append(await CreateColumnsSimple(stepDetails));
            }
            // Every column fragment ends with a comma, which makes this constraint line the valid
            // last item of the column list.
            createStatementBuilder.Append($"\n\tCONSTRAINT [{primaryKey}] PRIMARY KEY CLUSTERED ([RowKey])\n);");

            return createStatementBuilder.ToString();
        }

        /// <summary>
        /// Produces default column definitions from the first selected file. Every column starts
        /// selected, typed nvarchar(255), not an additional column, and indexed from zero in file
        /// order, so columns A,B,C get indexes 0,1,2.
        /// </summary>
        public async Task<IReadOnlyCollection<FileImportColumn>> GetInitialFileImportColumns(FileImportStepDetails stepDetails)
        {
            var columns = await GetColumnNamesFromFile(stepDetails);

            return columns.Select((columnName, index) =>
                new FileImportColumn
                {
                    ColumnSelected = true,
                    Index = index,
                    TargetColumnName = columnName,
                    IsAdditionalColumn = false,
                    TargetDataType = "nvarchar(255)",
                    AdditionalColumnType = AdditionalColumnType.Empty
                }
            ).ToList().AsReadOnly();
        }

        /// <summary>
        /// Returns every row of the configured target table through the connector, honouring the
        /// caller's cancellation token.
        /// </summary>
        public async Task<GetStoredProcedureResult<IReadOnlyCollection<IDictionary<string, object>>>> GetTargetTableData(ConnectionCredentials connectionCredentials, FileImportStepDetails stepDetails, CancellationToken cancellationToken)
        {
            var result = await _clusterConnector.ExecuteQueryAsync(connectionCredentials, "SELECT * FROM " + stepDetails?.TableName, cancellationToken);
            return result;
        }

        /// <summary>
        /// Only the exact string "BlobStorage" selects blob storage. Any other value, including
        /// null, is treated as an Azure file share.
        /// </summary>
        private async Task<List<ImportFilePreview>> GetAzureImportFilesPreview(FileImportStepDetails stepDetails)
        {
            if (stepDetails.AzureStorageConnectionDetails.AzureStorageType == "BlobStorage")
            {
                return await GetAzureBlobStorageFilesPreview(stepDetails);
            }

            return await GetAzureFileStorageFilesPreview(stepDetails);
        }

        /// <summary>
        /// Lists blobs under the configured container and subfolder and marks which ones match the
        /// file-name wildcard. Depth is limited unless subdirectories are included.
        /// </summary>
        private async Task<List<ImportFilePreview>> GetAzureBlobStorageFilesPreview(FileImportStepDetails stepDetails)
        {
            var importFilePreviews = new List<ImportFilePreview>();

            var connectionStringOrUri = _azureStorageService.GetConnectionStringOrUrl(stepDetails.AzureStorageConnectionDetails);
            var filesToImport = _azureBlobStorageService.ListAllFilesOfBlobContainer(stepDetails.AzureStorageConnectionDetails.ContainerName, connectionStringOrUri,
                                stepDetails.AzureStorageConnectionDetails.AuthenticationType, stepDetails.AzureStorageConnectionDetails.Subfolder);

            // This is the number of '/'-separated segments a blob directly inside the subfolder
            // has. For Subfolder "in/daily" it is 3, so "in/daily/a.csv" passes and
            // "in/daily/x/a.csv" (4 segments) is skipped unless IncludeSubdirectories is set. With
            // no subfolder it is 1, which keeps only root-level blobs.
            var subfolderCount = String.IsNullOrEmpty(stepDetails.AzureStorageConnectionDetails.Subfolder) ? 1 : stepDetails.AzureStorageConnectionDetails.Subfolder.Split('/').Length + 1;

            // Without a file-name pattern every blob within the allowed depth is selected.
            if (String.IsNullOrEmpty(stepDetails.FileName))
            {
                await foreach (BlobItem filePath in filesToImport)
                {
                    if (stepDetails.IncludeSubdirectories || filePath.Name.Split('/').Length <= subfolderCount)
                    {
                        importFilePreviews.Add(new ImportFilePreview
                        {
                            FilePath = filePath.Name,
                            IsSelected = true,
                        });
                    }
                }
            }
            else
            {
                // The wildcard is turned into a regular expression once and reused for every blob.
                string fileNamePattern = _utilsService.ConvertWildCardToRegex(stepDetails.FileName);
                await foreach (BlobItem filePath in filesToImport)
                { 
                    try
                    {
                        // Blobs that are too deep are left out of the list entirely. Blobs that
                        // only fail the name match are still listed but unselected.
                        if (!stepDetails.IncludeSubdirectories && filePath.Name.Split('/').Length > subfolderCount) continue;
                        bool isSelected = false;
                        string[] fileParts = filePath.Name.Split('/');
                        // Only the last path segment is matched, ignoring case. A blob is selected
                        // only when it produces exactly one match; zero or several matches leave
                        // it unselected.
                        MatchCollection matches = Regex.Matches(fileParts.Last(), fileNamePattern, RegexOptions.IgnoreCase);
                        if (matches.Count.Equals(1)) isSelected = true;

                        importFilePreviews.Add(new ImportFilePreview
                        {
                            FilePath = filePath.Name,
                            IsSelected = isSelected,
                        });
                    }
                    catch (ArgumentException e)
                    {
                        // An invalid pattern surfaces when the matches are evaluated for the first
                        // blob. The whole preview then fails rather than skipping that blob.
                        Log.Error("The regular expression {FileNamePattern} for the file name is not valid: {E.Message}", fileNamePattern, e.Message);
                        throw new RenlarelException("The regular expression " + fileNamePattern + " for the file name is not valid.");
                    }
                }
            }

            return importFilePreviews;
        }

        /// <summary>
        /// Lists files of the configured share and subfolder and marks which ones match the
        /// wildcard. No depth filter is applied in this method, so IncludeSubdirectories is not
        /// consulted here.
        /// </summary>
        private async Task<List<ImportFilePreview>> GetAzureFileStorageFilesPreview(FileImportStepDetails stepDetails)
        {
            var importFilePreviews = new List<ImportFilePreview>();

            var connectionStringOrUri = _azureStorageService.GetConnectionStringOrUrl(stepDetails.AzureStorageConnectionDetails);
            var filesToImport = await _azureFileStorageService.ListAllFilesOfFileShare(
                stepDetails.AzureStorageConnectionDetails.ShareName, connectionStringOrUri, stepDetails.AzureStorageConnectionDetails.Subfolder);

            if (String.IsNullOrEmpty(stepDetails.FileName))
            {
                foreach (var filePath in filesToImport)
                {
                    importFilePreviews.Add(new ImportFilePreview
                    {
                        FilePath = filePath,
                        IsSelected = true,
                    });
                }
            }
            else
            {
                // The same wildcard-to-regex conversion and exact-one-match rule as the blob
                // preview, applied to the file name.
                string fileNamePattern = _utilsService.ConvertWildCardToRegex(stepDetails.FileName);
                foreach (var filePath in filesToImport)
                {
                    try
                    {
                        bool isSelected = false;
                        // Both separators are accepted, so the file name is found whether the
                        // listing returns '\' or '/' paths.
                        string[] fileParts = filePath.Split('\\', '/');
                        string fileName = fileParts[fileParts.Length - 1];
                        MatchCollection matches = Regex.Matches(fileName, fileNamePattern, RegexOptions.IgnoreCase);
                        if (matches.Count.Equals(1)) isSelected = true;

                        importFilePreviews.Add(new ImportFilePreview
                        {
                            FilePath = filePath,
                            IsSelected = isSelected,
                        });
                    }
                    catch (ArgumentException e)
                    {
                        // As in the blob preview, an invalid pattern stops the whole listing with
                        // a RenlarelException.
                        Log.Error("The regular expression {FileNamePattern} for the file name is not valid: {E.Message}", fileNamePattern, e.Message);
                        throw new RenlarelException($"The regular expression {fileNamePattern} for the file name is not valid.");
                    }
                }
            }

            return importFilePreviews;
        }

        /// <summary>
        /// Lists every file under the folder, recursively and regardless of IncludeSubdirectories.
        /// A file is marked selected only when FilterFilesToImport returns it, so files in
        /// subfolders appear unselected when subdirectories are excluded.
        /// </summary>
        private List<ImportFilePreview> GetLocalImportFilesPreview(FileImportStepDetails stepDetails)
        {
            var folderPath = stepDetails.FolderPath;
            
            if (String.IsNullOrEmpty(folderPath))
            {
                throw new RenlarelException("Folder path in FileImportStep not set.");
            }

            if (!_fileSystem.Directory.Exists(folderPath))
            {
                throw new RenlarelException($"Provided folder path {folderPath} of the data source does not exist or the RENLARELService user has no permission to see it.");
            }

            // Both listings start from the same folderPath through the same abstraction, which
            // keeps the path strings comparable for the Contains check below.
            var files = _fileSystem.Directory.GetFiles(folderPath, "*", SearchOption.AllDirectories);
            var filesToImport = FilterFilesToImport(stepDetails);

            var importFilePreviews = files.Select(file => new ImportFilePreview
            {
                FilePath = file,
                IsSelected = filesToImport.Contains(file)
            }).ToList();

            return importFilePreviews;
        }

        /// <summary>
        /// Returned with a trailing newline so the CREATE TABLE text that follows starts on its own
        /// line.
        /// </summary>
        private string GetDropTableCommand(string tableName)
        {
            return $"DROP TABLE IF EXISTS {tableName};\n";
        }

        /// <summary>
        /// Every generated table gets this RowKey identity column, starting at 1 and increasing by
        /// 1. It is the clustered primary key, which is why no user column may be named RowKey.
        /// </summary>
        private string GeneratePermanentColumns()
        {
            var createStatementBuilder = new StringBuilder();

            createStatementBuilder.Append($"\t[RowKey] [INT] IDENTITY(1,1) NOT NULL,");
            
            return createStatementBuilder.ToString();
        }

        /// <summary>
        /// Used when no explicit columns exist. Each name read from the first selected file becomes
        /// a nullable NVARCHAR(255) column, wrapped in brackets.
        /// </summary>
        private async Task<string> CreateColumnsSimple(FileImportStepDetails stepDetails)
        {
            StringBuilder createStatementBuilder = new StringBuilder("");

            var columnNames = await GetColumnNamesFromFile(stepDetails);
            foreach (var columnName in columnNames)
            {
                createStatementBuilder.Append($"\n\t[{columnName}] [NVARCHAR](255) NULL,");
            }

            return createStatementBuilder.ToString();
        }

        /// <summary>
        /// File columns are written before additional columns whatever their order in the list.
        /// Unselected columns are left out, and the stored target data type is inserted verbatim
        /// after the bracketed name.
        /// </summary>
        private string CreateColumnsComplex(FileImportStepDetails stepDetails)
        {
            StringBuilder createStatementBuilder = new StringBuilder("");
            foreach (var column in stepDetails.FileImportColumns.Where(column => column.IsAdditionalColumn == false))
            {
                if (!column.ColumnSelected)
                {
                    continue;
                }
                createStatementBuilder.Append($"\n\t[{column.TargetColumnName}] {column.TargetDataType} NULL,");
            }
            foreach (var column in stepDetails.FileImportColumns.Where(column => column.IsAdditionalColumn == true))
            {
                if (!column.ColumnSelected)
                {
                    continue;
                }
                createStatementBuilder.Append($"\n[{column.TargetColumnName}] {column.TargetDataType} NULL,");
            }

            return createStatementBuilder.ToString();
        }

        /// <summary>
        /// FileName serves as the directory search pattern, so wildcards such as * and ? work here.
        /// Subdirectories are searched only when IncludeSubdirectories is true.
        /// </summary>
        private List<string> FilterFilesToImport(FileImportStepDetails stepDetails)
        {
            var searchOption = stepDetails.IncludeSubdirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            var filesToImport = _fileSystem.Directory
                .GetFiles(stepDetails.FolderPath, stepDetails.FileName, searchOption)
                .ToList();

            return filesToImport;
        }

        /// <summary>
        /// Reads the header, or counts the fields, of the first selected file in preview order.
        /// This requires at least one selected file, otherwise the table structure cannot be
        /// derived.
        /// </summary>
        private async Task<string[]> GetColumnNamesFromFile(FileImportStepDetails stepDetails)
        {
            var filesToImport = await GetSelectedImportFilesPreview(stepDetails);
            var importFile = filesToImport.FirstOrDefault(file => file.IsSelected);

            if (importFile == null)
            {
                throw new RenlarelException("No import files found. Target table structure cannot be derived.");
            }

            StreamReader streamReader;

            // Local files are opened through the file-system abstraction, and a zero-length file
            // is rejected before any parsing.
            if (stepDetails.IsLocalFileSystem == true)
            {
                Stream stream = _fileSystem.File.OpenRead(importFile.FilePath);

                VerifyFileContent(stream);

                streamReader = new StreamReader(stream, System.Text.Encoding.GetEncoding(stepDetails.Encoding));
            }
            else
            {
                streamReader = await GetStreamReaderFromAzureFile(stepDetails, importFile);
            }

            // The extension alone picks the parser: .xls, .xlsx and .xlsm in any case go to the
            // Excel reader, and everything else, including files without an extension, is parsed
            // as CSV.
            var fileExtension = Path.GetExtension(importFile.FilePath);
            string[] columnNames;

            if (fileExtension?.ToLowerInvariant() == ".xls" ||
                (fileExtension?.ToLowerInvariant() == ".xlsx" || fileExtension?.ToLowerInvariant() == ".xlsm"))
            {
                // The Excel reader receives the underlying stream, so the step's text encoding
                // plays no part for spreadsheets.
                columnNames = GetColumnNamesFromXlsFile(streamReader.BaseStream, importFile.FilePath, stepDetails);
            }
            else
            {
                columnNames = GetColumnNamesFromCsvFile(streamReader, stepDetails);
            }

            return columnNames;
        }

        /// <summary>
        /// Downloads the chosen file from blob or file storage, using the same "BlobStorage" switch
        /// as the preview, and wraps it in a reader with the step's encoding.
        /// </summary>
        private async Task<StreamReader> GetStreamReaderFromAzureFile(FileImportStepDetails stepDetails, ImportFilePreview importFile)
        {
            var connectionStringOrUri = _azureStorageService.GetConnectionStringOrUrl(stepDetails.AzureStorageConnectionDetails);
            Stream stream;

            if (stepDetails.AzureStorageConnectionDetails.AzureStorageType == "BlobStorage")
            {
                var blobContainerClient = _azureBlobStorageService.GetBlobContainerClient(stepDetails.AzureStorageConnectionDetails.ContainerName,
                    connectionStringOrUri, stepDetails.AzureStorageConnectionDetails.AuthenticationType);
                var blobClient = _azureBlobStorageService.GetBlobClient(blobContainerClient, importFile.FilePath);
                var memoryStream = await _azureBlobStorageService.DownloadFileFromBlobStorage(blobClient);
                // The download has just written into the memory stream, so its position is moved
                // back to the start before the content is read.
                memoryStream.Position = 0;
                VerifyFileContent(memoryStream);
                return new StreamReader(memoryStream, System.Text.Encoding.GetEncoding(stepDetails.Encoding));
            }

            stream = await _azureFileStorageService.DownloadFileFromFileStorage(stepDetails.AzureStorageConnectionDetails.ShareName,
                importFile.FilePath, connectionStringOrUri);
            // File-share downloads are checked for emptiness the same way as blobs and local
            // files.
            VerifyFileContent(stream);

            return new StreamReader(stream, System.Text.Encoding.GetEncoding(stepDetails.Encoding));
        }

        /// <summary>
        /// Column names come from the first record that ShouldSkipRecord does not skip. With a
        /// header row, that record becomes the header. Without one, only its field count is used,
        /// for generated Field names.
        /// </summary>
        private string[] GetColumnNamesFromCsvFile(StreamReader streamReader, FileImportStepDetails stepDetails)
        {
            using CsvReader csvReader = new CsvReader(streamReader, CreateCsvConfiguration(stepDetails));

            // Read must come before ReadHeader and before Parser.Count, because both work on the
            // record loaded here.
            csvReader.Read();

            if (stepDetails.FilesHaveHeaderRow == true)
            {
                csvReader.ReadHeader();
                return csvReader.HeaderRecord;
            }
            else
            {
                return GenerateColumnNames(csvReader.Parser.Count);
            }
        }

        /// <summary>
        /// Builds one-based generic names: a count of 3 gives Field1, Field2, Field3, and a count
        /// of 0 gives an empty array.
        /// </summary>
        private string[] GenerateColumnNames(int columnCount)
        {
            List<String> result = new List<String>();
            for (var i = 0; i < columnCount; ++i)
            {
                result.Add("Field" + (i + 1));
            }
            return result.ToArray();
        }

        /// <summary>
        /// Creates a fresh configuration per reader, with invariant culture, the step's delimiter,
        /// encoding, header flag and quote handling.
        /// </summary>
        private CsvConfiguration CreateCsvConfiguration(FileImportStepDetails stepDetails)
        {
            // The captured counter is decremented by the callback below, so each configuration can
            // skip its rows only once.
            int skipRecords = stepDetails.SkipFirstRows;
            CsvConfiguration config = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                Delimiter = stepDetails.FieldSeparator,
                HasHeaderRecord = stepDetails.FilesHaveHeaderRow,
                ShouldSkipRecord = _ =>
                {
                    if (stepDetails.FilesHaveHeaderRow == true)
                    {
                        // The post-decrement skips exactly SkipFirstRows records. With 2, the
                        // calls see 2>0 and 1>0 (skip, skip), then 0>0 (keep). Rows are skipped
                        // only when the files have a header row; CSV files without headers keep
                        // every row.
                        return skipRecords-- > 0;
                    }
                    return false;
                },
                Encoding = stepDetails.Encoding == null ? System.Text.Encoding.Default : System.Text.Encoding.GetEncoding(stepDetails.Encoding),
                BadDataFound = context =>
                {
                    // Malformed data stops parsing immediately. The message carries the raw record
                    // text so the offending line can be found.
                    var errorMessage = $"Bad data found: Record: <{context.RawRecord}>.{Environment.NewLine}" +
                                       "This usually happens when a text delimiter (e.g. \") appears in the middle of a column and is not escaped.";
                    Log.Error(errorMessage);
                    throw new RenlarelException(errorMessage);
                },
            };

            // Without an enclosure, NoEscape mode treats quote characters as ordinary text.
            // Otherwise Convert.ToChar requires Enclosure to be exactly one character.
            if (String.IsNullOrEmpty(stepDetails.Enclosure))
            {
                config.Mode = CsvMode.NoEscape;
            }
            else
            {
                config.Quote = Convert.ToChar(stepDetails.Enclosure);
            }

            return config;
        }

        /// <summary>
        /// Finds the first sheet whose name matches the step's sheet selection. After skipping
        /// SkipFirstRows rows, the next row supplies either the header texts or just the field
        /// count.
        /// </summary>
        private string[] GetColumnNamesFromXlsFile(Stream stream, string fileName, FileImportStepDetails stepDetails)
        {
            using IExcelDataReader excelDataReader = ExcelReaderFactory.CreateReader(stream);
            var numberOfColumns = 0;
            var availableWorkSheets = _excelService.SelectXlsSheets(excelDataReader, stepDetails.XlsSheetName).ToList();
            // Puts the reader back on the first sheet, so the do/while loop below can walk every
            // sheet from the start.
            excelDataReader.Reset();

            if (availableWorkSheets.Count < 1)
            {
                Log.Error("Error finding a valid sheet in the file {XlsFileName}", fileName);
                throw new RenlarelException("Error finding a valid sheet in the file " + fileName + ".");
            }

            if (availableWorkSheets.Count > 0)
            {
                var selectedSheet = availableWorkSheets[0];
                // Sheets are visited in file order and only the one named in the first selection
                // entry is read; NextResult moves to the next sheet.
                do
                {
                    if (String.Equals(excelDataReader.Name, selectedSheet, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Unlike the CSV path, Excel rows are skipped whether or not there is a
                        // header row. Running out of rows ends the skipping early.
                        for (var skipRecords = stepDetails.SkipFirstRows; skipRecords > 0; skipRecords--)
                        {
                            if (!excelDataReader.Read())
                                break;
                        }

                        while (excelDataReader.Read())
                        {
                            numberOfColumns = excelDataReader.FieldCount;
                            List<string> result = new List<string>();
                            // Without a header row only the width of the first remaining row
                            // matters, for example 4 fields give Field1 to Field4.
                            if (stepDetails.FilesHaveHeaderRow == false)
                                return GenerateColumnNames(numberOfColumns);

                            for (var i = 0; i < excelDataReader.FieldCount; i++)
                            {
                                // Empty or null header cells become empty-string column names
                                // rather than failing.
                                var fieldValue = excelDataReader.GetValue(i)?.ToString() ?? string.Empty;
                                result.Add(fieldValue);
                            }
                            return result.ToArray();
                        }
                    }
                } while (excelDataReader.NextResult());        
            }

            // Reached when the chosen sheet has no row left after skipping or is never found by
            // name. The column count is still 0 then, so an empty array is returned.
            return GenerateColumnNames(numberOfColumns);
        }

        /// <summary>
        /// Uses the inherited cancellation token. Database errors are reported as truncation
        /// failures, and any other exception is reported as a failure to open the connection.
        /// </summary>
        private async Task TruncateTargetTable(ConnectionCredentials connectionCredentials, string tableName)
        {
            try
            {
                await _clusterConnector.TruncateTable(connectionCredentials, tableName, _cancellationTokenSource.Token);
            }
            catch (DbException e)
            {
                Log.Error("Error when truncating the target table {TableName}: {e.Message}", tableName, e.Message);
                throw new RenlarelException("Error when truncating the target table " + tableName + ": " + e.Message);
            }
            catch (Exception e)
            {
                Log.Error("Error when opening the connection to the target table {TableName}: {e.Message}", tableName, e.Message);
                throw new RenlarelException("Error when opening the connection to the target table " + tableName + ": " + e.Message);
            }
        }

        /// <summary>
        /// Shared by PreSQL and PostSQL. Parameter injection happens before the try, so a failure
        /// there propagates unwrapped.
        /// </summary>
        private async Task ExecuteNonQueryAsync(ConnectionCredentials connectionCredentials, String sqlCommand, string operationName, int commandTimeout)
        {
            var preProcessedCommand = await _globalParametersService.InjectGlobalParameters(connectionCredentials, sqlCommand);
            try
            {
                // SQL informational messages produced by the script are routed into the pipeline
                // step log while it runs.
                _clusterConnector.SetSqlInfoMessageHandler(PostPipelineStepLog);
                await _clusterConnector.ExecuteNonQueryAsync(connectionCredentials, preProcessedCommand, commandTimeout);
            }
            catch (Exception e)
            {
                var errorMessage = "Error when executing " + operationName + " statement of file import step: " + e.Message;
                Log.Error(errorMessage);
                // Execution timeouts go to this helper before the generic wrapping, so they can
                // surface differently from other SQL failures.
                ExecutionTimeoutExpiredException.RethrowIfExecutionTimeoutExpired(e);
                throw new RenlarelException(errorMessage);
            }
        }

        /// <summary>
        /// Rejects an empty table name up front and wraps any connector failure in a
        /// RenlarelException with the original message.
        /// </summary>
        public async Task<bool> TargetTableExist(ConnectionCredentials connectionCredentials, FileImportStepDetails stepDetails)
        {
            var tableName = stepDetails.TableName;

            if (string.IsNullOrEmpty(tableName))
            {
                Log.Error("Target table name is empty. Target table cannot be checked");
                throw new RenlarelException("Target table name is empty. Target table cannot be checked.");
            }

            try
            {
                return await _clusterConnector.TableExists(connectionCredentials, tableName);
            }
            catch (Exception ex)
            {
                Log.Error("Error when checking target table for file import: {Message}", ex.Message);
                throw new RenlarelException($"Error when checking target table for file import: {ex.Message}");
            }
        }

        /// <summary>
        /// Only the stream length is checked, so any zero-byte file fails with "Selected file is
        /// empty." before a reader is created.
        /// </summary>
        private void VerifyFileContent(Stream stream)
        {
            bool isFileEmpty = stream.Length == 0;
            if (isFileEmpty == true)
            {
                throw new RenlarelException("Selected file is empty.");
            }
        }

        /// <summary>
        /// Runs FileImportStepValidator against the whole step with the given payload and throws a
        /// single RenlarelException carrying the combined message when validation fails.
        /// </summary>
        private static void ValidateStepDetails(
            PipelineStep step,
            ValidationPayload payload)
        {
            var validator = new FileImportStepValidator(payload);

            ValidationResult result = validator.Validate(step);

            if (!result.IsValid)
            {
                throw new RenlarelException(result.GetFullMessage());
            }
        }

        /// <summary>
        /// Expands every &lt;format&gt; token with the current local time and returns a path that
        /// ends in a directory separator. A null or blank path is returned unchanged.
        /// </summary>
        private string FormatArchivePath(string archivePath)
        {
            if(String.IsNullOrWhiteSpace(archivePath))
            {
                return archivePath;
            }

            // The separator is added first, so "/archive/<yyyy>" becomes "/archive/<yyyy>/" before
            // token expansion.
            archivePath = Path.EndsInDirectorySeparator(archivePath) ? archivePath : archivePath + Path.DirectorySeparatorChar;

            // Taken once, so every token in one path uses the same moment, for example <yyyy> and
            // <MM> never straddle a month change.
            var time = DateTime.Now;
            // The lazy pattern keeps adjacent tokens separate, so "<yyyy><MM>" yields two matches
            // instead of one spanning both.
            var regex = new Regex(@"<(.*?)>");
            MatchCollection MatchedParameters = regex.Matches(archivePath);

            foreach (Match streamReader in MatchedParameters)
            {
                var variable = streamReader.Groups[1].Value;
                var variableToReplace = streamReader.Value;
                // The text between the angle brackets is passed to DateTime.ToString as a custom
                // format string. "<MM>", for instance, becomes the two-digit month.
                var replaceValue = time.ToString(variable);

                // Replace changes every occurrence of the token, so a token repeated in the path
                // is expanded everywhere on its first match.
                archivePath = archivePath.Replace(variableToReplace, replaceValue);
            }

            return archivePath;
        }

    }
}
