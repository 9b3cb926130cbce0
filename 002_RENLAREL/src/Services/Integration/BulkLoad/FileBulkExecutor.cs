/*
 * Loads files from the local file system, Azure Blob Storage or Azure File Storage into a target
 * database table. It does this by handing each file's reader and the step's import settings to a
 * loader chosen by file extension. Each public load method first posts a file count to the
 * pipeline step log, then for each file a start message and, when a result comes back, a finish
 * message with the destination table and row count. The three source paths each open a
 * StreamReader with the step's encoding, read the file's last-modified time and meet in
 * ExecuteBulkLoad, which builds the BulkLoadInformation and dispatches through the extension
 * dictionary. A failure during a file's load is logged and rethrown as a RenlarelException
 * carrying the file name, which ends the loop over the remaining files.
 */
using System.Globalization;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using CsvHelper;
using RENLAREL.Exceptions;
using RENLAREL.Services.AzureStorage;
using RENLAREL.Models;
using RENLAREL.Models.AzureStorage;
using RENLAREL.Models.Integration.BulkLoad;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails.FileImportStepDetails;
using RENLAREL.Services.Integration.Pipelines;
using Serilog;
using System.Text;
using System.IO.Abstractions;
using Azure.Identity;
using Azure.Storage.Files.Shares.Models;

namespace RENLAREL.Services.Integration.BulkLoad
{
    /// <summary>
    /// Every field is set in the constructor and afterwards only read, so no state carries over
    /// from one call to the next; counters, readers and streams are locals of each method.
    /// </summary>
    public class FileBulkExecutor : IFileBulkExecutor
    {
        private readonly IAzureBlobStorageService _azureBlobStorageService;
        private readonly IAzureFileStorageService _azureFileStorageService;
        private readonly IAzureStorageService _azureStorageService;
        private readonly IPipelineStepLogService _pipelineStepLogService;
        private readonly IUserPreferenceService _userPreferenceService;
        private readonly IFileSystem _fileSystem;
        private readonly IFileBulkLoader _fileBulkLoader;
        /// <summary>
        /// Maps a lowercase extension with its leading dot to the loader delegate for that format;
        /// ExecuteBulkLoad and the single-file CSV method look files up here, and
        /// GetRegisteredFileExtensions exposes the keys.
        /// </summary>
        private readonly IDictionary<string, Func<BulkLoadInformation, BulkLoadExecutionResult>> _registeredFileExtensions;

        public FileBulkExecutor(IFileSystem fileSystem, IFileBulkLoader fileBulkLoader,
            IAzureBlobStorageService azureBlobStorageService, IAzureFileStorageService azureFileStorageService,
            IAzureStorageService azureStorageService, IPipelineStepLogService pipelineStepLogService, IUserPreferenceService userPreferenceService)
        {
            _fileSystem = fileSystem;
            _fileBulkLoader = fileBulkLoader;
            _azureBlobStorageService = azureBlobStorageService;
            _azureFileStorageService = azureFileStorageService;
            _azureStorageService = azureStorageService;
            _pipelineStepLogService = pipelineStepLogService;
            _userPreferenceService = userPreferenceService;
            // The delegates are bound to the injected loader instance. .txt shares the CSV loader
            // and the three Excel extensions share the xls loader. Keys are lowercase because
            // lookups lowercase the file's extension first, so REPORT.CSV still finds the CSV
            // loader.
            _registeredFileExtensions = new Dictionary<string, Func<BulkLoadInformation, BulkLoadExecutionResult>>()
            {
                { ".csv", fileBulkLoader.ExecuteBulkLoadForCsvFile },
                { ".txt", fileBulkLoader.ExecuteBulkLoadForCsvFile },
                { ".xls", fileBulkLoader.ExecuteBulkLoadForXlsFile },
                { ".xlsx", fileBulkLoader.ExecuteBulkLoadForXlsFile },
                { ".xlsm", fileBulkLoader.ExecuteBulkLoadForXlsFile },
            };
        }

        /// <summary>
        /// Supplies the real file system, so last-write times and archive moves act on disk; the
        /// other constructor takes an IFileSystem so these calls can be replaced.
        /// </summary>
        public FileBulkExecutor(IFileBulkLoader fileBulkLoader, IAzureBlobStorageService azureBlobStorageService,
            IAzureFileStorageService azureFileStorageService, IAzureStorageService azureStorageService,
            IPipelineStepLogService pipelineStepLogService, IUserPreferenceService userPreferenceService)
            : this(new FileSystem(), fileBulkLoader, azureBlobStorageService, azureFileStorageService, azureStorageService,
                  pipelineStepLogService, userPreferenceService)
        {
        }

        /// <summary>
        /// Loads each local path in list order and, when the step asks for it, archives each file
        /// right after its load returns a result. processedFiles counts those files and is reported
        /// only in the closing archive message.
        /// </summary>
        public async Task ExecuteBulkLoadOfLocalFiles(ConnectionCredentials connectionCredentials, PipelineStep step, string executionId, string connectionString,
            int commitBatchSize, List<string> filePathList, FileImportStepDetails stepDetails)
        {
            await LogStartOfFileProcessing(connectionCredentials, step, executionId, filePathList.Count);
            var processedFiles = 0;
            var archiveProcessedFiles = stepDetails.ArchiveProcessedFiles;

            foreach (string filePath in filePathList)
            {
                // The start message names the step's target table, not the file, so it reads the
                // same for every file in the list.
                await LogStartOfFileBulkLoad(connectionCredentials, step, executionId, stepDetails.TableName);
                try
                {
                    // Opening the reader throws for a missing or unreadable path; that lands in
                    // the catch below and aborts the rest of the list.
                    using (StreamReader streamReader = new StreamReader(filePath, Encoding.GetEncoding(stepDetails.Encoding)))
                    {
                        // The last write time comes back in local time and is passed to the loader
                        // as the file's modification date.
                        var fileModificationDate = _fileSystem.File.GetLastWriteTime(filePath);
                        var executionResult = await ExecuteBulkLoad(connectionCredentials, stepDetails, filePath, streamReader, commitBatchSize, connectionString, fileModificationDate);

                        // A null result means no loader produced anything; such a file is not
                        // counted, not logged as finished and not archived.
                        if (executionResult != null)
                        {
                            processedFiles++;
                            var executionLogMessage = $"Import into target table {executionResult.DestinationTableName} finished. Imported rows: {executionResult.TransferredRows}";
                            await PostPipelineStepLog(connectionCredentials, executionId, step, executionLogMessage);

                            // Archiving happens per file, so files loaded before a later failure
                            // have already been moved when the exception surfaces.
                            if (archiveProcessedFiles)
                            {
                                ArchiveFile(stepDetails, filePath);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    string message = "Error when bulkloading the file " + Path.GetFileName(filePath) + " from local filesystem: " + Environment.NewLine;
                    Log.Error(ex, message);

                    // Exact type match: for a CsvHelper ParserException the inner exception's
                    // message is appended, otherwise the exception's own message; a derived type
                    // takes the second branch. If the inner exception is null, the text ends after
                    // the file name line.
                    if (ex.GetType() == typeof(ParserException))
                    {
                        throw new RenlarelException(message + ex.InnerException?.Message);
                    }
                    throw new RenlarelException(message + ex.Message);
                }
            }

            // Runs once after the loop, so it is reached only if every file loaded without an
            // exception; it still posts when nothing was archived, reporting zero moved files.
            if (archiveProcessedFiles)
            {
                var archiveLogMessage = $"Moving files to archive folder {stepDetails.ArchiveFolderPath} finished. Moved files: {processedFiles}";
                await PostPipelineStepLog(connectionCredentials, executionId, step, archiveLogMessage);
            }
        }

        /// <summary>
        /// Any storage type other than the exact, case-sensitive string BlobStorage is routed to
        /// the File Storage path.
        /// </summary>
        public async Task ExecuteBulkLoadOfAzureStorageFiles(ConnectionCredentials connectionCredentials, PipelineStep step, string executionId, string connectionString,
            int commitBatchSize, FileImportStepDetails stepDetails, List<string> filePathList)
        {
            await LogStartOfFileProcessing(connectionCredentials, step, executionId, filePathList.Count);

            if (stepDetails.AzureStorageConnectionDetails.AzureStorageType == "BlobStorage")
            {
                await ExecuteBulkLoadOfAzureBlobStorageFiles(connectionCredentials, step, executionId, connectionString,
                    commitBatchSize, stepDetails, filePathList);
            }
            else
            {
                await ExecuteBulkLoadOfAzureFileStorageFiles(connectionCredentials, step, executionId, connectionString,
                    commitBatchSize, stepDetails, filePathList);
            }
        }

        /// <summary>
        /// Moves one processed local file into the archive directory, optionally renaming it with a
        /// minute-resolution timestamp. With the timestamp on, report.csv becomes report_ followed
        /// by twelve digits in yyyyMMddHHmm form and then .csv. Move is called with overwrite true,
        /// so an existing file of the same target name is replaced, and two archives of the same
        /// name within one minute leave only the later one.
        /// </summary>
        private void ArchiveFile(FileImportStepDetails stepDetails, string filePath)
        {
            var fileName = stepDetails.AddTimestampToArchivedFiles ?
                Path.GetFileNameWithoutExtension(filePath) + "_" + DateTime.Now.ToString("yyyyMMddHHmm", CultureInfo.InvariantCulture) + Path.GetExtension(filePath) :
                Path.GetFileName(filePath);

            var sourceDirectory = Path.GetDirectoryName(filePath);
            var archiveDirectory = Path.GetDirectoryName(stepDetails.ArchiveFolderPath);
            // Checked only when IncludeSubdirectories is set; it runs for each file against that
            // file's own directory, so a file found in a deeper folder is compared with that
            // folder rather than with the scan root.
            if (stepDetails.IncludeSubdirectories && IsSubdirectory(sourceDirectory, archiveDirectory))
            {
                throw new RenlarelException("The folder with the archive versions of the files cannot be a subfolder of the source folder.");
            }

            if (!Directory.Exists(archiveDirectory))
            {
                _fileSystem.Directory.CreateDirectory(archiveDirectory);
            }

            _fileSystem.File.Move(filePath, Path.Combine(archiveDirectory, fileName), true);
        }

        /// <summary>
        /// Downloads and loads each listed blob through one container client. The outer catch turns
        /// credential and authentication failures, compared by exact type, into a guidance message.
        /// Anything else, including the RenlarelException raised by the inner catch, is rethrown
        /// unchanged with throw.
        /// </summary>
        private async Task ExecuteBulkLoadOfAzureBlobStorageFiles(ConnectionCredentials connectionCredentials, PipelineStep step, string executionId, string connectionString,
            int commitBatchSize, FileImportStepDetails stepDetails, List<string> filePathList)
        {
            try
            {
                string connectionStringOrUrl = _azureStorageService.GetConnectionStringOrUrl(stepDetails.AzureStorageConnectionDetails);
                if (filePathList != null)
                {
                    var blobContainerClient = _azureBlobStorageService.GetBlobContainerClient(stepDetails.AzureStorageConnectionDetails.ContainerName, connectionStringOrUrl,
                        stepDetails.AzureStorageConnectionDetails.AuthenticationType);

                    // A blob client is made per path from the shared container client, so all
                    // paths are read from the same container.
                    foreach (string filePath in filePathList)
                    {
                        await LogStartOfFileBulkLoad(connectionCredentials, step, executionId, stepDetails.TableName);
                        var blobClient = _azureBlobStorageService.GetBlobClient(blobContainerClient, filePath);
                        // The returned stream is released in the finally below, even when reading
                        // properties or loading throws.
                        var blobStream = await _azureBlobStorageService.DownloadFileFromBlobStorage(blobClient);
                        try
                        {
                            // Rewound to the start so the reader sees the full content regardless
                            // of where the download left the position.
                            blobStream.Position = 0;
                            var blobProperties = await _azureBlobStorageService.GetBlobProperties(blobClient);
                            // The blob's last-modified value is passed on as the file's
                            // modification date, taken through its DateTime part.
                            var fileModificationDate = blobProperties.LastModified.DateTime;

                            using (StreamReader streamReader = new StreamReader(blobStream, Encoding.GetEncoding(stepDetails.Encoding)))
                            {
                                try
                                {
                                    var executionResult = await ExecuteBulkLoad(connectionCredentials, stepDetails, filePath, streamReader, commitBatchSize, connectionString,
                                        fileModificationDate);
                                    if (executionResult != null)
                                    {
                                        var executionLogMessage = $"Import into target table {executionResult.DestinationTableName} finished. Imported rows: {executionResult.TransferredRows}";
                                        await PostPipelineStepLog(connectionCredentials, executionId, step, executionLogMessage);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    string message = "Error when bulkloading the file " + Path.GetFileName(filePath) + " from Azure BlobStorage: " + Environment.NewLine;
                                    Log.Error(ex, message);
                                    if (ex.GetType() == typeof(ParserException))
                                    {
                                        throw new RenlarelException(message + ex.InnerException?.Message);
                                    }
                                    throw new RenlarelException(message + ex.Message);
                                }
                            }
                        }
                        finally
                        {
                            if (blobStream is not null)
                            {
                                await blobStream.DisposeAsync();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // CredentialUnavailableException and AuthenticationFailedException come from
                // Azure.Identity, and AggregateException is included as well; all three produce
                // the same managed identity checklist, which is logged and thrown in place of the
                // original error.
                if (ex.GetType() == typeof(CredentialUnavailableException) || ex.GetType() == typeof(AuthenticationFailedException) || ex.GetType() == typeof(AggregateException))
                {
                    string message = "Error when trying to connect to the Azure Blob Storage. Please check the following settings:" + Environment.NewLine +
                    "- Add the managed identity to the deployment slot." + Environment.NewLine +
                    "- Check that the Managed Identity Client ID is added to the deployment slot as environment variable AZURE_CLIENT_ID." + Environment.NewLine +
                    "- Make sure that the Managed Identity has one of the roles 'Storage Blob Data Owner', 'Storage Blob Data Reader' or 'Storage Blob Data Contributor'" +
                    "on the connected Blob Storage.";
                    Log.Error(ex, message);
                    throw new RenlarelException(message);
                }
                throw;
            }
        }

        /// <summary>
        /// Same flow as the blob path but against a file share. Properties are read before the
        /// download, and only the load itself sits inside the try. Failures while reading
        /// properties or downloading therefore propagate as thrown, without the file name prefix
        /// and without credential guidance.
        /// </summary>
        private async Task ExecuteBulkLoadOfAzureFileStorageFiles(ConnectionCredentials connectionCredentials, PipelineStep step, string executionId, string connectionString,
            int commitBatchSize, FileImportStepDetails stepDetails, List<string> filePathList)
        {
            if (filePathList != null)
            {
                var azureFileStorageConnectionString = _azureStorageService.GetConnectionStringOrUrl(stepDetails.AzureStorageConnectionDetails);

                foreach (string filePath in filePathList)
                {
                    await LogStartOfFileBulkLoad(connectionCredentials, step, executionId, stepDetails.TableName);
                    var fileProperties = _azureFileStorageService.GetFileProperties(stepDetails.AzureStorageConnectionDetails.ShareName, filePath,
                        azureFileStorageConnectionString);
                    var fileModificationDate = fileProperties.LastModified.DateTime;

                    var fileStream = await _azureFileStorageService.DownloadFileFromFileStorage(stepDetails.AzureStorageConnectionDetails.ShareName, filePath,
                        azureFileStorageConnectionString);
                    // The reader takes over the downloaded stream and disposes it at the end of
                    // each iteration.
                    using (StreamReader streamReader = new StreamReader(fileStream, Encoding.GetEncoding(stepDetails.Encoding)))
                    {
                        try
                        {
                            var executionResult = await ExecuteBulkLoad(connectionCredentials, stepDetails, filePath, streamReader, commitBatchSize, connectionString,
                                fileModificationDate);
                            if (executionResult != null)
                            {
                                var executionLogMessage = $"Import into target table {executionResult.DestinationTableName} finished. Imported rows: {executionResult.TransferredRows}";
                                await PostPipelineStepLog(connectionCredentials, executionId, step, executionLogMessage);
                            }
                        }
                        catch (Exception ex)
                        {
                            string message = "Error when bulkloading the file " + Path.GetFileName(filePath) + " from Azure FileStorage: " + Environment.NewLine;
                            Log.Error(ex, message);
                            if (ex.GetType() == typeof(ParserException))
                            {
                                throw new RenlarelException(message + ex.InnerException?.Message);
                            }
                            throw new RenlarelException(message + ex.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when the connection works and a user-facing message otherwise; exceptions
        /// are turned into returned text rather than thrown. Blob Storage is tested by the blob
        /// service directly; any other type is tested by listing the configured share and
        /// subfolder.
        /// </summary>
        public async Task<string> TestConnectionToAzureStorage(AzureStorageConnectionDetails azureStorageConnectionDetails)
        {
            if (azureStorageConnectionDetails.AzureStorageType == "BlobStorage")
            {
                try
                {
                    var connectionStringOrUrl = _azureStorageService.GetConnectionStringOrUrl(azureStorageConnectionDetails);
                    var connectionTest = await _azureBlobStorageService.TestConnection(azureStorageConnectionDetails.ContainerName,
                        connectionStringOrUrl, azureStorageConnectionDetails.AuthenticationType);
                    if (!connectionTest)
                    {
                        return "Failed to connect to the Blob Storage. Check if your configuration is correct and try again.";
                    }
                }
                catch (Exception ex)
                {
                    // Same credential checklist as the blob load path, but returned to the caller
                    // rather than thrown.
                    if (ex.GetType() == typeof(CredentialUnavailableException) || ex.GetType() == typeof(AuthenticationFailedException)
                        || ex.GetType() == typeof(AggregateException))
                    {
                        string message = "Error when trying to connect to the Azure Blob Storage. Please check the following settings:" + Environment.NewLine +
                        "- Add the managed identity to the deployment slot." + Environment.NewLine +
                        "- Check that the Managed Identity Client ID is added to the deployment slot as environment variable AZURE_CLIENT_ID." + Environment.NewLine +
                        "- Make sure that the Managed Identity has one of the roles 'Storage Blob Data Owner', 'Storage Blob Data Reader' or 'Storage Blob Data Contributor'" +
                        "on the connected Blob Storage.";
                        Log.Error(ex, message);
                        return message;
                    }
                    return ex.Message;
                }
            }
            else
            {
                try
                {
                    var fileList = await GetFilesFromAzureFileStorage(azureStorageConnectionDetails);
                    // An empty listing counts as failure, so a reachable share or subfolder that
                    // holds no files is reported as not connected.
                    if (!fileList.Any())
                    {
                        return "Failed to connect to the File Storage. Check if your configuration is correct and try again.";
                    }
                }
                catch (Exception ex)
                {
                    return ex.Message;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the loader input from the step settings and picks the loader by extension.
        /// Deselected columns are indices of file columns that are neither selected nor additional.
        /// Example: file columns 0, 1 and 2 with column 1 unselected, plus one additional column,
        /// give DeselectedColumns [1], SourceFileColumnCount 3 and one entry in AdditionalColumns.
        /// </summary>
        private async Task<BulkLoadExecutionResult> ExecuteBulkLoad(ConnectionCredentials connectionCredentials, FileImportStepDetails stepDetails, string filePath,
            StreamReader streamReader, int commitBatchSize, string connectionString, DateTime fileModificationDate)
        {
            // The bulk copy timeout comes from the user's preference and is fetched again for
            // every file.
            var bulkCopyTimeout = await _userPreferenceService.GetIntegrationTimeoutInSeconds(connectionCredentials);

            var deselectedColumns = new List<int>();
            if (stepDetails.FileImportColumns is not null && stepDetails.FileImportColumns.Count > 0)
            {
                foreach (var column in stepDetails.FileImportColumns)
                {
                    if (!column.ColumnSelected && !column.IsAdditionalColumn)
                    {
                        deselectedColumns.Add(column.Index);
                    }
                }
            }
            var bulkLoadInformation = new BulkLoadInformation
            {
                SourceFileName = Path.GetFileName(filePath),
                FilePath = filePath,
                FileModificationDate = fileModificationDate,
                CommitBatchSize = commitBatchSize,
                FieldSeparator = stepDetails.FieldSeparator,
                FilesHaveHeaderRow = stepDetails.FilesHaveHeaderRow,
                StreamReader = streamReader,
                TargetTableConnectionString = connectionString,
                TargetTableName = stepDetails.TableName,
                Enclosure = stepDetails.Enclosure,
                GroupSeparator = stepDetails.GroupSeparator,
                DecimalSeparator = stepDetails.DecimalSeparator,
                Encoding = Encoding.GetEncoding(stepDetails.Encoding),
                SkipFirstRows = stepDetails.SkipFirstRows,
                Timeout = bulkCopyTimeout,
                XlsSheetName = stepDetails.XlsSheetName,
                AdditionalColumns = stepDetails.FileImportColumns?.FindAll(column => column.IsAdditionalColumn),
                SourceFileColumnCount = stepDetails.FileImportColumns?.FindAll(column => !column.IsAdditionalColumn)?.Count ?? 0,
                DeselectedColumns = deselectedColumns
            };

            // A path without an extension gives an empty string, which is not a key and so takes
            // the CSV fallback below.
            string fileExtension = Path.GetExtension(filePath)?.ToLowerInvariant();

            // Unregistered extensions such as .dat fall back to the CSV loader, so every file is
            // attempted as delimited text; null comes back only if the loader itself returns null
            // or no delegate is found at all.
            bool isExtensionRegistered = _registeredFileExtensions.TryGetValue(fileExtension, out Func<BulkLoadInformation, BulkLoadExecutionResult> bulkLoaderFunction);
            if (!isExtensionRegistered)
            {
                _registeredFileExtensions.TryGetValue(".csv", out bulkLoaderFunction);
            }

            return bulkLoaderFunction?.Invoke(bulkLoadInformation);
        }

        private async Task LogStartOfFileBulkLoad(ConnectionCredentials connectionCredentials, PipelineStep step, string executionId, string tableName)
        {
            var message = "Importing into target table " + tableName;
            await PostPipelineStepLog(connectionCredentials, executionId, step, message);
        }

        /// <summary>
        /// Posted at DEBUG, unlike the other step messages, which use the INFO default.
        /// </summary>
        private async Task LogStartOfFileProcessing(ConnectionCredentials connectionCredentials, PipelineStep step, string executionId, int numberOfFiles)
        {
            var message = $"Files found: {numberOfFiles}";
            await PostPipelineStepLog(connectionCredentials, executionId, step, message, logLevel: PipelineStepLogLevel.DEBUG);
        }

        /// <summary>
        /// Returns a lazily paged listing of the container, narrowed by the configured subfolder,
        /// and hands back the resolved connection string or URL through the out parameter.
        /// </summary>
        private Azure.AsyncPageable<BlobItem> GetFilesFromAzureBlobStorage(AzureStorageConnectionDetails azureStorageConnectionDetails, out string connectionStringOrUrl)
        {
            connectionStringOrUrl = _azureStorageService.GetConnectionStringOrUrl(azureStorageConnectionDetails);
            return _azureBlobStorageService.ListAllFilesOfBlobContainer(azureStorageConnectionDetails.ContainerName, connectionStringOrUrl,
                azureStorageConnectionDetails.AuthenticationType, azureStorageConnectionDetails.Subfolder);
        }

        private async Task<List<string>> GetFilesFromAzureFileStorage(AzureStorageConnectionDetails azureStorageConnectionDetails)
        {
            var connectionString = _azureStorageService.GetConnectionStringOrUrl(azureStorageConnectionDetails);
            var fileList = await _azureFileStorageService.ListAllFilesOfFileShare(azureStorageConnectionDetails.ShareName, connectionString, azureStorageConnectionDetails.Subfolder);
            return fileList;
        }

        /// <summary>
        /// Returns true when folderPath equals sourcePath or lies beneath it, comparing full-path
        /// segments case-insensitively. Example with / as separator: /data/in and /data/in/archive
        /// split into '', data, in and '', data, in, archive; all three source segments match, so
        /// true. /data/input against /data/in has the same length, but input differs from in, so
        /// false. A folder with fewer segments than the source can never be inside it.
        /// </summary>
        private bool IsSubdirectory(string sourcePath, string folderPath)
        {
            var source = Path.GetFullPath(sourcePath).Split(Path.DirectorySeparatorChar);
            var folder = Path.GetFullPath(folderPath).Split(Path.DirectorySeparatorChar);
            if (folder.Length < source.Length)
            {
                return false;
            }
            for (int i = 0; i < source.Length; i++)
            {
                if (source[i].ToLowerInvariant() != folder[i].ToLowerInvariant())
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Loads one file already described by the caller. Unlike ExecuteBulkLoad there is no CSV
        /// fallback: an unregistered extension yields a new, empty BulkLoadExecutionResult, whose
        /// values are still posted in the finish message. Error text says local filesystem whatever
        /// the file's origin.
        /// </summary>
        public async Task ExecuteBulkLoadOfDatevCsvFile(ConnectionCredentials connectionCredentials, PipelineStep step, string executionId,
            BulkLoadInformation bulkLoadInformation)
        {
            await LogStartOfFileProcessing(connectionCredentials, step, executionId, 1);
            await LogStartOfFileBulkLoad(connectionCredentials, step, executionId, bulkLoadInformation.TargetTableName);
            try
            {
                string fileExtension = Path.GetExtension(bulkLoadInformation.FilePath)?.ToLowerInvariant();

                bool isExtensionRegistered = _registeredFileExtensions.TryGetValue(fileExtension, out Func<BulkLoadInformation, BulkLoadExecutionResult> bulkLoaderFunction);
                var executionResult = isExtensionRegistered ? bulkLoaderFunction(bulkLoadInformation) : new BulkLoadExecutionResult();

                var executionLogMessage = $"Import into target table {executionResult.DestinationTableName} finished. Imported rows: {executionResult.TransferredRows}";
                await PostPipelineStepLog(connectionCredentials, executionId, step, executionLogMessage);
            }
            catch (Exception ex)
            {
                string message = "Error when bulkloading the file " + Path.GetFileName(bulkLoadInformation.FilePath) + " from local filesystem: " + Environment.NewLine;
                Log.Error(ex, message);

                if (ex.GetType() == typeof(ParserException))
                {
                    throw new RenlarelException(message + ex.InnerException?.Message);
                }
                throw new RenlarelException(message + ex.Message);
            }
        }

        /// <summary>
        /// Loads one file through the loader's MDB routine with the given query and additional
        /// column values, without consulting the extension dictionary. Failures are wrapped like
        /// the other loads, naming the file from bulkLoadInformation.FilePath rather than the
        /// filePath argument.
        /// </summary>
        public async Task ExecuteBulkLoadOfDatevMdbFile(ConnectionCredentials connectionCredentials, PipelineStep step, string executionId,
            BulkLoadInformation bulkLoadInformation, string filePath, string query, IDictionary<string, object> additionalColumns)
        {
            await LogStartOfFileProcessing(connectionCredentials, step, executionId, 1);
            await LogStartOfFileBulkLoad(connectionCredentials, step, executionId, bulkLoadInformation.TargetTableName);
            try
            {
                var executionResult = await _fileBulkLoader.ExecuteBulkLoadForDatevMDBFile(bulkLoadInformation, filePath, query, additionalColumns);
                var executionLogMessage = $"Import into target table {executionResult.DestinationTableName} finished. Imported rows: {executionResult.TransferredRows}";
                await PostPipelineStepLog(connectionCredentials, executionId, step, executionLogMessage);
            }
            catch (Exception ex)
            {
                string message = "Error when bulkloading the file " + Path.GetFileName(bulkLoadInformation.FilePath) + " from local filesystem: " + Environment.NewLine;
                Log.Error(ex, message);

                if (ex.GetType() == typeof(ParserException))
                {
                    throw new RenlarelException(message + ex.InnerException?.Message);
                }
                throw new RenlarelException(message + ex.Message);
            }
        }

        /// <summary>
        /// ToList copies the keys, so callers get a snapshot that cannot change the dictionary.
        /// </summary>
        public IReadOnlyCollection<string> GetRegisteredFileExtensions()
        {
            return _registeredFileExtensions.Keys.ToList().AsReadOnly();
        }

        /// <summary>
        /// Every step message goes through here; the level defaults to INFO, and the model ties the
        /// message to the execution id and step.
        /// </summary>
        private async Task PostPipelineStepLog(ConnectionCredentials connectionCredentials, string executionId, PipelineStep step, string logMessage,
            PipelineStepLogLevel? logLevel = PipelineStepLogLevel.INFO)
        {
            var logModel = new PostPipelineStepLogMessageModel(executionId, step, logMessage);

            await _pipelineStepLogService.PostPipelineStepLog(connectionCredentials, logModel, logLevel);
        }
    }
}
