/*
 * Imports delimited text and spreadsheet files into a database table, one file at a time, from a
 * local folder, Azure Blob Storage or an Azure file share. Each public entry point writes progress
 * lines to the pipeline step log, opens a StreamReader on the file's content and passes it, with
 * the file's modification date, to ExecuteBulkLoad. ExecuteBulkLoad builds a BulkLoadInformation
 * and picks a loader method by file extension. A failure while loading a file is logged and
 * rethrown as ApplicationException, which stops the rest of the list. Local files can be moved to
 * an archive folder after a successful load, and TestConnectionToAzureStorage lists the configured
 * storage and returns an error text or null.
 */
using Azure;
using Azure.Identity;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Files.Shares.Models;
using CsvHelper;
using RENLAREL.Models;
using RENLAREL.Models.Integration.BulkLoad;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails.FileImportStepDetails;
using RENLAREL.Services.AzureStorage;
using RENLAREL.Services.Integration.Pipelines;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Abstractions;
using System.Text;
using System.Threading.Tasks;

namespace RENLAREL.Services.Integration.BulkLoad
{
    public class BulkExecutor : IBulkExecutor
    {
        private readonly IAzureBlobStorageService _azureBlobStorageService;
        private readonly IAzureFileStorageService _azureFileStorageService;
        private readonly IAzureStorageService _azureStorageService;
        private readonly IPipelineStepLogService _pipelineStepLogService;
        private readonly IUserPreferenceService _userPreferenceService;
        private readonly IFileSystem _fileSystem;

        // It is sufficient to register the file extensions of the upper or lower case. The comparison is made after converting the file name extension to lowercase.
        private readonly IDictionary<string, Func<RENLAREL.Models.Integration.BulkLoad.BulkLoadInformation, RENLAREL.Models.Integration.BulkLoad.BulkLoadExecutionResult>> _registeredFileExtensions;

        /// <summary>
        /// Yyyy/MM/dd HH:mm:ss.
        /// </summary>
        private string CurrentTimestamp => DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);

#pragma warning disable S3928

        /// <summary>
        /// Main constructor, which takes the file system abstraction so the last-write-time lookup
        /// for local files can be substituted. The bulk loader itself is not kept: only its CSV and
        /// spreadsheet methods are captured in the extension table, so every load goes through that
        /// table.
        /// </summary>
        [SuppressMessage("Style", "IDE0007:Use explicit type instead of 'var'", Justification = "Only dependency injection.")]
        public BulkExecutor(
            IFileSystem fileSystem,
            IBulkLoader bulkLoader,
            IAzureBlobStorageService azureBlobStorageService,
            IAzureFileStorageService azureFileStorageService,
            IAzureStorageService azureStorageService,
            IPipelineStepLogService pipelineStepLogService,
            IUserPreferenceService userPreferenceService)
        {
            _fileSystem = fileSystem;
            _azureBlobStorageService = azureBlobStorageService;
            _azureFileStorageService = azureFileStorageService;
            _azureStorageService = azureStorageService;
            _pipelineStepLogService = pipelineStepLogService;
            _userPreferenceService = userPreferenceService;

            // Keys are lowercase because ExecuteBulkLoad lowercases the extension before the
            // lookup. For example, "Sales.TXT" becomes ".txt" and is read with the CSV loader,
            // while ".xls" and ".xlsx" share the spreadsheet loader. An extension missing here,
            // including a file with no extension, makes ExecuteBulkLoad throw.
            _registeredFileExtensions = new Dictionary<string, Func<RENLAREL.Models.Integration.BulkLoad.BulkLoadInformation, RENLAREL.Models.Integration.BulkLoad.BulkLoadExecutionResult>>
            {
                { ".csv", bulkLoader.ExecuteBulkLoadForCsvFile },
                { ".txt", bulkLoader.ExecuteBulkLoadForCsvFile }, // same as CSV ot avoid duplicating the handler code
                { ".xls", bulkLoader.ExecuteBulkLoadForXlsFile },
                { ".xlsx", bulkLoader.ExecuteBulkLoadForXlsFile },
            };
        }

        /// <summary>
        /// Convenience constructor that supplies the real file system, so local modification dates
        /// come from disk; otherwise it is identical to the main constructor.
        /// </summary>
        [SuppressMessage("Style", "IDE0007:Use explicit type instead of 'var'", Justification = "Only dependency injection.")]
        public BulkExecutor(
            IBulkLoader bulkLoader,
            IAzureBlobStorageService azureBlobStorageService,
            IAzureFileStorageService azureFileStorageService,
            IAzureStorageService azureStorageService,
            IPipelineStepLogService pipelineStepLogService,
            IUserPreferenceService userPreferenceService)
            : this(new FileSystem(), bulkLoader, azureBlobStorageService, azureFileStorageService, azureStorageService, pipelineStepLogService, userPreferenceService)
        {
        }

        /// <summary>
        /// Executes the bulk load of local files.
        /// </summary>
        /// <param name="connectionCredentials">The connection credentials.</param>
        /// <param name="step">The step.</param>
        /// <param name="executionId">The execution id.</param>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="commitBatchSize">Size of the commit batch.</param>
        /// <param name="filePathList">The file path list.</param>
        /// <param name="stepDetails">The file import step.</param>
        public async Task ExecuteBulkLoadOfLocalFiles(ConnectionCredentials connectionCredentials, PipelineStep step, string executionId, string connectionString, int commitBatchSize, List<string> filePathList, FileImportStepDetails stepDetails)
        {
            // Writes the file count first, so filePathList must not be null here because its Count
            // is read.
            await LogStartOfFileProcessing(connectionCredentials, step, executionId, filePathList.Count);
            int processedFiles = 0;
            // Read once, so the archive summary after the loop follows the same setting as the
            // per-file moves.
            var archiveProcessedFiles = stepDetails.ArchiveProcessedFiles;

            // Files are loaded in list order. The first failure rethrows from the catch below, so
            // later files are neither loaded nor archived, while earlier ones stay loaded and
            // archived.
            foreach (var filePath in filePathList)
            {
                await LogStartOfFileBulkLoad(connectionCredentials, step, executionId, filePath);
                try
                {
                    // The reader decodes the file with the step's configured encoding; the loader
                    // reads the content through this reader.
                    using (StreamReader streamReader = new(filePath, Encoding.GetEncoding(stepDetails.Encoding)))
                    {
                        // The last-write time is read through the injected file system and passed
                        // on as the file modification date.
                        DateTime fileModificationDate = _fileSystem.File.GetLastWriteTime(filePath);
                        BulkLoadExecutionResult bulkLoadSummary = ExecuteBulkLoad(connectionCredentials, stepDetails, filePath, streamReader, commitBatchSize, connectionString, fileModificationDate);

                        // Only a non-null result counts as processed. A null result writes no
                        // completion line and leaves the file in place even when archiving is on.
                        if (bulkLoadSummary != null)
                        {
                            processedFiles++;
                            string logMessage = $"{CurrentTimestamp} - Import data from file {Path.GetFileName(filePath)} to table {bulkLoadSummary.DestinationTableName} completed" +
                                                $"{Environment.NewLine}{CurrentTimestamp} - Imported rows: {bulkLoadSummary.TransferredRows}";
                            await _pipelineStepLogService.UpdatePipelineStepLogMessage(connectionCredentials, executionId, step.PipelineID, step.StepID, logMessage);

                            if (archiveProcessedFiles)
                            {
                                // The reader is disposed before the move so its handle on the file
                                // is released; otherwise the move would run while the file is
                                // still open for reading. Disposing again when the using block
                                // ends has no further effect.
                                streamReader.Dispose();
                                ArchiveFile(stepDetails, filePath);
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    // The message names only the file, not its folder, and the cause is appended
                    // below.
                    string exceptionMessage = "Error when bulkloading the file " + Path.GetFileName(filePath) + " from local filesystem: " + Environment.NewLine;
                    Log.Error(exception, exceptionMessage);

                    // This is an exact type match, so subclasses of ParserException take the other
                    // branch. For a CsvHelper parser error the inner exception's message is used;
                    // if there is no inner exception, nothing is appended after the line break.
                    if (exception.GetType() == typeof(ParserException))
                    {
                        throw new ApplicationException(exceptionMessage + exception.InnerException?.Message);
                    }
                    else
                    {
                        throw new ApplicationException(exceptionMessage + exception.Message);
                    }
                }
            }

            // processedFiles equals the number of moved files: each move follows a counted load,
            // and a failed move throws before this summary is reached.
            if (archiveProcessedFiles)
            {
                string logMessage = $"{Environment.NewLine}{CurrentTimestamp} - {processedFiles} files were moved to the archive folder path {stepDetails.ArchiveFolderPath}";
                await _pipelineStepLogService.UpdatePipelineStepLogMessage(connectionCredentials, executionId, step.PipelineID, step.StepID, logMessage);
            }
        }

        /// <summary>
        /// Executes the bulk load of azure storage files.
        /// </summary>
        /// <param name="connectionCredentials">The connection credentials.</param>
        /// <param name="step">The pipeline step.</param>
        /// <param name="executionId">The execution id.</param>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="commitBatchSize">Size of the commit batch.</param>
        /// <param name="stepDetails">The file import step details.</param>
        /// <param name="filePathList">The file path list.</param>
        public async Task ExecuteBulkLoadOfAzureStorageFiles(ConnectionCredentials connectionCredentials, PipelineStep step, string executionId, string connectionString, int commitBatchSize, FileImportStepDetails stepDetails, List<string> filePathList)
        {
            // Logs the total count before dispatching, so the list must be non-null here even
            // though both helpers test it for null.
            await LogStartOfFileProcessing(connectionCredentials, step, executionId, filePathList.Count);

            // This is an exact, case-sensitive comparison: any other value, including null, is
            // treated as Azure file storage.
            if (stepDetails.AzureStorageConnectionDetails.AzureStorageType == "BlobStorage")
            {
                await ExecuteBulkLoadOfAzureBlobStorageFiles(connectionCredentials, step, executionId, connectionString, commitBatchSize, stepDetails, filePathList);
            }
            else
            {
                await ExecuteBulkLoadOfAzureFileStorageFiles(connectionCredentials, step, executionId, connectionString, commitBatchSize, stepDetails, filePathList);
            }
        }

        /// <summary>
        /// Archives the file.
        /// </summary>
        /// <param name="stepDetails">The file import step.</param>
        /// <param name="filePath">The file path.</param>
        /// <exception cref="Exception">The folder with the archive versions of the files cannot be a subfolder of the source folder.</exception>
        private void ArchiveFile(FileImportStepDetails stepDetails, string filePath)
        {
            // With AddTimestampToArchivedFiles, the local time to the minute is inserted before
            // the extension. For example, "orders.csv" becomes "orders_" plus a 12-digit
            // yyyyMMddHHmm stamp plus ".csv", so two archives of the same name within one minute
            // get the same target name.
            var fileName = stepDetails.AddTimestampToArchivedFiles
                ? Path.GetFileNameWithoutExtension(filePath) + "_" + DateTime.Now.ToString("yyyyMMddHHmm", CultureInfo.InvariantCulture) + Path.GetExtension(filePath) :
                Path.GetFileName(filePath);

            // The directory of the file being archived, used as the source side of the subfolder
            // check.
            var sourcePath = Path.GetDirectoryName(filePath);
            // The trailing separator is removed so the path splits into segments without an empty
            // last entry.
            var folderPath = Path.TrimEndingDirectorySeparator(stepDetails.ArchiveFolderPath);

            // Checked only when subdirectories are included. The archive folder is passed first,
            // so IsSubdirectory returns true when the archive folder is the source folder itself
            // or lies below it, for example archive C:\in\done under source C:\in.
            if (stepDetails.IncludeSubdirectories && IsSubdirectory(folderPath, sourcePath))
            {
                throw new Exception("The folder with the archive versions of the files cannot be a subfolder of the source folder.");
            }

            // Creates the archive folder, including any missing parent folders, on first use.
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            // Overwrite is true, so a file already in the archive with the same target name is
            // replaced without error.
            File.Move(filePath, Path.Combine(folderPath, fileName), true);
        }

        /// <summary>
        /// Executes the bulk load of Azure blob storage files.
        /// </summary>
        /// <param name="connectionCredentials">The connection credentials.</param>
        /// <param name="step">The step.</param>
        /// <param name="executionId">The execution id.</param>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="commitBatchSize">Size of the commit batch.</param>
        /// <param name="stepDetails">The file import step details.</param>
        /// <param name="filePathList">The file path list.</param>
        private async Task ExecuteBulkLoadOfAzureBlobStorageFiles(ConnectionCredentials connectionCredentials, PipelineStep step, string executionId, string connectionString, int commitBatchSize, FileImportStepDetails stepDetails, List<string> filePathList)
        {
            // The outer try only translates credential failures. Every other exception, including
            // the ApplicationException thrown by the inner catch, is rethrown unchanged.
            try
            {
                // Resolved once and reused for the container client that serves every file in the
                // list.
                var connectionStringOrUrl = _azureStorageService.GetConnectionStringOrUrl(stepDetails.AzureStorageConnectionDetails);

                // A null list loads nothing.
                if (filePathList != null)
                {
                    BlobContainerClient blobContainerClient = _azureBlobStorageService.GetBlobContainerClient(stepDetails.AzureStorageConnectionDetails.ContainerName, connectionStringOrUrl, stepDetails.AzureStorageConnectionDetails.AuthenticationType);

                    foreach (var filePath in filePathList)
                    {
                        await LogStartOfFileBulkLoad(connectionCredentials, step, executionId, filePath);
                        // Each path in the list is used as a blob name within the configured
                        // container.
                        BlobClient blobClient = _azureBlobStorageService.GetBlobClient(blobContainerClient, filePath);

                        // The whole blob is held in a MemoryStream before parsing begins, so
                        // memory use grows with blob size.
                        System.IO.MemoryStream memoryStream = await _azureBlobStorageService.DownloadFileFromBlobStorage(blobClient);
                        try
                        {
                            // Rewinds the stream so the reader starts at the first byte, wherever
                            // the download left the position.
                            memoryStream.Position = 0;

                            // Properties are fetched in a separate call after the download.
                            // LastModified.DateTime drops the offset and keeps the clock time as
                            // stored.
                            BlobProperties blobProperties = await _azureBlobStorageService.GetBlobProperties(blobClient);
                            DateTime fileModificationDate = blobProperties.LastModified.DateTime;

                            // Disposing the reader also disposes the memory stream. The finally
                            // block below covers the cases where the reader is never created, such
                            // as a failing properties call.
                            using (StreamReader streamReader = new(memoryStream, Encoding.GetEncoding(stepDetails.Encoding)))
                            {
                                try
                                {
                                    BulkLoadExecutionResult bulkLoadSummary = ExecuteBulkLoad(connectionCredentials, stepDetails, filePath, streamReader, commitBatchSize, connectionString, fileModificationDate);

                                    if (bulkLoadSummary != null)
                                    {
                                        string logMessage = $"{CurrentTimestamp} - Import data from blob {filePath} to table {bulkLoadSummary.DestinationTableName} completed" +
                                                    $"{Environment.NewLine}{CurrentTimestamp} - Imported rows: {bulkLoadSummary.TransferredRows}";
                                        await _pipelineStepLogService.UpdatePipelineStepLogMessage(connectionCredentials, executionId, step.PipelineID, step.StepID, logMessage);
                                    }
                                }
                                catch (Exception exception)
                                {
                                    string exceptionMessage = "Error when bulkloading the file " + Path.GetFileName(filePath) + " from Azure BlobStorage: " + Environment.NewLine;
                                    Log.Error(exception, exceptionMessage);

                                    // Same translation as for local files: parser errors report
                                    // the inner exception's message, and all other errors report
                                    // their own message.
                                    if (exception.GetType() == typeof(ParserException))
                                    {
                                        throw new ApplicationException(exceptionMessage + exception.InnerException?.Message);
                                    }
                                    else
                                    {
                                        throw new ApplicationException(exceptionMessage + exception.Message);
                                    }
                                }
                            }
                        }
                        finally
                        {
                            // The null check keeps the finally block from raising a second
                            // exception that would hide the original one when no stream was
                            // returned.
                            if (memoryStream != null)
                            {
                                await memoryStream.DisposeAsync();
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // These are exact type checks. The three listed types are turned into a setup
                // checklist for managed identity access, while subclasses and all other exceptions
                // are rethrown unchanged. Exceptions from inside the per-file inner try never
                // match, because they arrive here already wrapped as ApplicationException.
                if ((exception.GetType() == typeof(CredentialUnavailableException)) || (exception.GetType() == typeof(AuthenticationFailedException)) || (exception.GetType() == typeof(AggregateException)))
                {
                    string exceptionMessage = "Error when trying to connect to the Azure Blob Storage. Please check the following settings:" + Environment.NewLine +
                        "- Add the managed identity to the deployment slot." + Environment.NewLine +
                        "- Check that the Managed Identity Client ID is added to the deployment slot as environment variable AZURE_CLIENT_ID." + Environment.NewLine +
                        "- Make sure that the Managed Identity has one of the roles 'Storage Blob Data Owner', 'Storage Blob Data Reader' or 'Storage Blob Data Contributor'on the connected Blob Storage.";
                    Log.Error(exception, exceptionMessage);
                    throw new ApplicationException(exceptionMessage);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Executes the bulk load of azure file storage files.
        /// </summary>
        /// <param name="connectionCredentials">The connection credentials.</param>
        /// <param name="step">The step.</param>
        /// <param name="executionId">The execution id.</param>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="commitBatchSize">Size of the commit batch.</param>
        /// <param name="stepDetails">The step details.</param>
        /// <param name="filePathList">The file path list.</param>
        private async Task ExecuteBulkLoadOfAzureFileStorageFiles(ConnectionCredentials connectionCredentials, PipelineStep step, string executionId, string connectionString, int commitBatchSize, FileImportStepDetails stepDetails, List<string> filePathList)
        {
            // A null list loads nothing. Unlike the blob path, credential errors are not
            // translated here.
            if (filePathList != null)
            {
                // One connection string for the share serves both the property lookup and the
                // download of every file.
                var azureFileStorageConnectionString = _azureStorageService.GetConnectionStringOrUrl(stepDetails.AzureStorageConnectionDetails);

                foreach (var filePath in filePathList)
                {
                    await LogStartOfFileBulkLoad(connectionCredentials, step, executionId, filePath);
                    // Exceptions from the property lookup and from the download occur outside the
                    // try below, so they propagate without the file-specific message.
                    ShareFileProperties shareFileProperties = _azureFileStorageService.GetFileProperties(stepDetails.AzureStorageConnectionDetails.ShareName, filePath, azureFileStorageConnectionString);
                    DateTime fileModificationDate = shareFileProperties.LastModified.DateTime;
                    Stream fileStream = await _azureFileStorageService.DownloadFileFromFileStorage(stepDetails.AzureStorageConnectionDetails.ShareName, filePath, azureFileStorageConnectionString);

                    // The reader disposes the downloaded stream when the block ends.
                    using (StreamReader streamReader = new(fileStream, Encoding.GetEncoding(stepDetails.Encoding)))
                    {
                        try
                        {
                            BulkLoadExecutionResult bulkLoadSummary = ExecuteBulkLoad(connectionCredentials, stepDetails, filePath, streamReader, commitBatchSize, connectionString, fileModificationDate);

                            if (bulkLoadSummary != null)
                            {
                                string logMessage = $"{CurrentTimestamp} - Import data from file {Path.GetFileName(filePath)} to table {bulkLoadSummary.DestinationTableName} completed" +
                                                    $"{Environment.NewLine}{CurrentTimestamp} Imported rows: {bulkLoadSummary.TransferredRows}";
                                await _pipelineStepLogService.UpdatePipelineStepLogMessage(connectionCredentials, executionId, step.PipelineID, step.StepID, logMessage);
                            }
                        }
                        catch (Exception exception)
                        {
                            // Same message shape and ParserException handling as for the other
                            // sources, naming Azure FileStorage as the origin.
                            string exceptionMessage = "Error when bulkloading the file " + Path.GetFileName(filePath) + " from Azure FileStorage: " + Environment.NewLine;
                            Log.Error(exception, exceptionMessage);

                            if (exception.GetType() == typeof(ParserException))
                            {
                                throw new ApplicationException(exceptionMessage + exception.InnerException?.Message);
                            }
                            else
                            {
                                throw new ApplicationException(exceptionMessage + exception.Message);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Tests the connection to azure storage.
        /// </summary>
        /// <param name="stepDetails">The file import step details.</param>
        /// <returns>Exception as string.</returns>
        public async Task<string> TestConnectionToAzureStorage(FileImportStepDetails stepDetails)
        {
            // Same exact, case-sensitive test as the bulk load dispatch, so the storage tested is
            // the one a load would use.
            if (stepDetails.AzureStorageConnectionDetails.AzureStorageType == "BlobStorage")
            {
                try
                {
                    // The returned pageable is discarded without being enumerated, so the result
                    // reflects only exceptions thrown while obtaining it.
                    AsyncPageable<BlobItem> filesResponse = GetFilesFromAzureBlobStorage(stepDetails, out _);
                }
                catch (Exception exception)
                {
                    // Credential failures return the same managed identity checklist as a failed
                    // blob load; other errors return their plain message.
                    if ((exception.GetType() == typeof(CredentialUnavailableException)) || (exception.GetType() == typeof(AuthenticationFailedException)) || (exception.GetType() == typeof(AggregateException)))
                    {
                        string exceptionMessage = "Error when trying to connect to the Azure Blob Storage. Please check the following settings:" + Environment.NewLine +
                            "- Add the managed identity to the deployment slot." + Environment.NewLine +
                            "- Check that the Managed Identity Client ID is added to the deployment slot as environment variable AZURE_CLIENT_ID." + Environment.NewLine +
                            "- Make sure that the Managed Identity has one of the roles 'Storage Blob Data Owner', 'Storage Blob Data Reader' or 'Storage Blob Data Contributor'on the connected Blob Storage.";
                        Log.Error(exception, exceptionMessage);
                        return exceptionMessage;
                    }
                    else
                    {
                        return exception.Message;
                    }
                }
            }
            else
            {
                try
                {
                    // The file share listing is awaited, so any exception from the listing call is
                    // returned as its message.
                    List<string> filesResponse = await GetFilesFromAzureFileStorage(stepDetails);
                }
                catch (Exception exception)
                {
                    return exception.Message;
                }
            }

            // Null means the connection test raised no exception.
            return null;
        }

        /// <summary>
        /// Executes the bulk load.
        /// </summary>
        /// <param name="connectionCredentials">The connection credentials.</param>
        /// <param name="stepDetails">The pipeline step information.</param>
        /// <param name="filePath">The file path.</param>
        /// <param name="streamReader">The stream reader.</param>
        /// <param name="commitBatchSize">rhe batch size to commit.</param>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="fileModificationDate">The modification date of the file.</param>
        /// <returns>The result of the bulk load.</returns>
        /// <exception cref="ApplicationException">The file does not have an extension that can be processed.</exception>
        private BulkLoadExecutionResult ExecuteBulkLoad(ConnectionCredentials connectionCredentials, FileImportStepDetails stepDetails, string filePath, StreamReader streamReader, int commitBatchSize, string connectionString, DateTime fileModificationDate)
        {
            // The timeout is looked up for each file from the user's preferences and passed to the
            // loader.
            int timeout = _userPreferenceService.GetIntegrationTimeoutInSeconds(connectionCredentials);

            var deselectedColumns = new List<int>();

            // Collects the indexes of file columns that are not selected. Additional columns are
            // excluded from this list. For example, column 0 selected, column 1 not selected and
            // column 2 additional and not selected give [1].
            if (stepDetails.FileImportColumns != null && stepDetails.FileImportColumns.Count > 0)
            {
                foreach (FileImportColumn column in stepDetails.FileImportColumns)
                {
                    if (!column.ColumnSelected && !column.IsAdditionalColumn)
                    {
                        deselectedColumns.Add(column.Index);
                    }
                }
            }

            // Both the open reader and the path are passed on; the encoding is resolved again from
            // the same setting the reader was created with.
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
                Timeout = timeout,
                XlsSheetName = stepDetails.XlsSheetName,
                DeselectedColumns = deselectedColumns,
            };

            // With a null column list, AdditionalColumns stays null and SourceFileColumnCount
            // falls back to 0. For example, three columns of which one is additional give one
            // additional column and a source column count of 2.
            bulkLoadInformation.AdditionalColumns = stepDetails.FileImportColumns?.FindAll(column => column.IsAdditionalColumn);
            bulkLoadInformation.SourceFileColumnCount = stepDetails.FileImportColumns?.FindAll(column => !column.IsAdditionalColumn)?.Count ?? 0;

            // Lowercased so the lowercase keys of the extension table match any casing. A file
            // without an extension yields an empty string, which is not registered.
            string fileExtension = Path.GetExtension(filePath)?.ToLowerInvariant();

            // An unknown extension fails before the loader is called, and the message names the
            // extension.
            if (!_registeredFileExtensions.TryGetValue(fileExtension, out var handler))
            {
                throw new ApplicationException($"The file with the extension {fileExtension} does not have a registered method for the BulkLoad operation.");
            }

            // The loader's result is returned unchanged; callers skip the completion log line for
            // a null result.
            return handler(bulkLoadInformation);
        }

        /// <summary>
        /// Logs the start of file bulk load.
        /// </summary>
        /// <param name="connectionCredentials">The connection credentials.</param>
        /// <param name="step">The step.</param>
        /// <param name="executionId">The execution id.</param>
        /// <param name="filePath">The file path.</param>
        private async Task LogStartOfFileBulkLoad(ConnectionCredentials connectionCredentials, PipelineStep step, string executionId, string filePath)
        {
            // Written before each file is opened, so the log shows which file was in progress if
            // loading fails.
            string logMessage = Environment.NewLine + CurrentTimestamp + " - Bulk load of file " + filePath + " started.";
            await _pipelineStepLogService.UpdatePipelineStepLogMessage(connectionCredentials, executionId, step.PipelineID, step.StepID, logMessage);
        }

        /// <summary>
        /// Logs the start of file processing.
        /// </summary>
        /// <param name="connectionCredentials">The connection credentials.</param>
        /// <param name="step">The step.</param>
        /// <param name="executionId">The execution id.</param>
        /// <param name="numberOfFiles">The number of files.</param>
        private async Task LogStartOfFileProcessing(ConnectionCredentials connectionCredentials, PipelineStep step, string executionId, int numberOfFiles)
        {
            // Written once per entry point, before any file is touched.
            string logMessage = $"{Environment.NewLine}{CurrentTimestamp} - {numberOfFiles} files are imported and processed.";
            await _pipelineStepLogService.UpdatePipelineStepLogMessage(connectionCredentials, executionId, step.PipelineID, step.StepID, logMessage);
        }

        /// <summary>
        /// Gets the files from azure blob storage.
        /// </summary>
        /// <param name="stepDetails">The file import step details.</param>
        /// <param name="connectionStringOrUrl">The connection string or url.</param>
        /// <returns>Files in the defined container.</returns>
        private AsyncPageable<BlobItem> GetFilesFromAzureBlobStorage(FileImportStepDetails stepDetails, out string connectionStringOrUrl)
        {
            // The resolved connection string or URL is also returned through the out parameter;
            // the connection test discards it.
            connectionStringOrUrl = _azureStorageService.GetConnectionStringOrUrl(stepDetails.AzureStorageConnectionDetails);
            // The listing is limited to the configured subfolder of the container.
            return _azureBlobStorageService.ListAllFilesOfBlobContainer(stepDetails.AzureStorageConnectionDetails.ContainerName, connectionStringOrUrl, stepDetails.AzureStorageConnectionDetails.AuthenticationType, stepDetails.AzureStorageConnectionDetails.Subfolder);
        }

        /// <summary>
        /// Gets the files from azure file storage.
        /// </summary>
        /// <param name="stepDetails">The file import step details.</param>
        /// <returns>Files in the defined container.</returns>
        private async Task<List<string>> GetFilesFromAzureFileStorage(FileImportStepDetails stepDetails)
        {
            string azureFileStorageConnectionString = _azureStorageService.GetConnectionStringOrUrl(stepDetails.AzureStorageConnectionDetails);
            // Lists the configured share and subfolder; the connection test only checks that this
            // call completes without an exception.
            List<string> filesResponse = await _azureFileStorageService.ListAllFilesOfFileShare(stepDetails.AzureStorageConnectionDetails.ShareName, azureFileStorageConnectionString, stepDetails.AzureStorageConnectionDetails.Subfolder);
            return filesResponse;
        }

        /// <summary>
        /// Checks for subdirectory.
        /// </summary>
        /// <param name="sourcePath">The source path.</param>
        /// <param name="folderPath">The folder path.</param>
        /// <returns>True if subdirectory.</returns>
        private bool IsSubdirectory(string sourcePath, string folderPath)
        {
            // Both paths are made absolute and split on the platform separator, so whole segments
            // are compared rather than string prefixes: C:\in\done lies under C:\in, but C:\input
            // does not.
            var sourceDirectoryList = Path.GetFullPath(sourcePath).Split(Path.DirectorySeparatorChar);
            var folderDirectoryList = Path.GetFullPath(folderPath).Split(Path.DirectorySeparatorChar);

            // A first path with fewer segments than the second cannot lie below it.
            if (sourceDirectoryList.Length < folderDirectoryList.Length)
            {
                return false;
            }

            // Every segment of the second path must equal the first path's segment at the same
            // position, ignoring case, so two equal paths also return true.
            for (int i = 0; i < folderDirectoryList.Length; i++)
            {
                if (sourceDirectoryList[i].ToLowerInvariant() != folderDirectoryList[i].ToLowerInvariant())
                {
                    return false;
                }
            }

            return true;
        }
    }
}
