/*
 * Moves planning objects, tabs, lists, formats, pipelines, actions, connectors and modules between
 * a database cluster and SQL script files. Exports open a connection through the cluster connector
 * and run an export stored procedure. They join the returned rows into text and return it as a
 * UTF-8 file without a byte-order mark. Planning-object exports put a commented header naming the
 * source before those rows. Imports read a script from an upload or a file path, rewrite its
 * DECLARE lines with the given ids and username, and run it through the connector's SMO-based
 * executor under the user's integration timeout. Uploaded files are checked for extension and size
 * before they are read.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using RENLAREL.Exceptions;
using RENLAREL.Helpers;
using RENLAREL.Models;
using RENLAREL.Models.ImportExport;
using RENLAREL.Models.Planning;
using System.Data;
using System.Text;

namespace RENLAREL.Services
{
    /// <summary>
    /// Keeps no per-call state beyond the injected services: each method creates, uses and disposes
    /// its own connection, command and reader, or its own stream reader.
    /// </summary>
    public class ImportExportService : IImportExportService
    {
        /// <summary>
        /// Upload limit for every upload import except products, which take their limit from user
        /// preferences. In the size check it becomes 15 × 1024 × 1024 = 15,728,640 bytes.
        /// </summary>
        const int MaxFileSizeInMegabytes = 15;
        /// <summary>
        /// The only extension the upload checks accept. The same array is joined into the error
        /// text, so adding an entry changes both the check and the message.
        /// </summary>
        readonly string[] AllowedImportFileExtensions = new string[] { ".sql" };
        /// <summary>
        /// UTF-8 without a byte-order mark. It encodes export files and decodes imported scripts,
        /// so an exported file is read back as the same text.
        /// </summary>
        readonly Encoding DefaultFileEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        private readonly IClusterConnector _clusterConnector;
        private readonly IMsSqlService _msSqlService;
        private readonly IUserPreferenceService _userPreferenceService;
        private readonly IFileValidatorService _fileValidatorService;
        private readonly IUserService _userService;

        public ImportExportService(
            IClusterConnector clusterConnector,
            IMsSqlService msSqlService,
            IUserPreferenceService userPreferenceService,
            IFileValidatorService fileValidatorService,
            IUserService userService)
        {
            _clusterConnector = clusterConnector;
            _msSqlService = msSqlService;
            _userPreferenceService = userPreferenceService;
            _fileValidatorService = fileValidatorService;
            _userService = userService;
        }

        /// <summary>
        /// Reads two sidebar preferences, each true when unset, and asks the user service whether
        /// the user may write to this factory, product line and product combination.
        /// </summary>
        public async Task<bool> IsExportAvailable(ConnectionCredentials connectionCredentials, string factory, string productionLine, string product)
        {
            bool isExportEnabled = await _userPreferenceService.GetBooleanSetting(connectionCredentials, "SidebarPreferencesExport", defaultValue: true);
            bool isExportWithReadRightsEnabled = await _userPreferenceService.GetBooleanSetting(connectionCredentials, "SidebarPreferencesExportWithReadRights", defaultValue: true);

            var hasWriteRights = await _userService.HasWriteRightsToPlanningObject(connectionCredentials, new()
            {
                Factory = factory,
                ProductLine = productionLine,
                Product = product
            });
            // Equivalent to: export enabled AND (write rights OR export-with-read-rights enabled).
            // A read-only user with export on and read-rights export off gets false. The same user
            // with both settings on gets true. Nobody gets true while export itself is off.
            return hasWriteRights && isExportEnabled ||
                   !hasWriteRights && isExportEnabled && isExportWithReadRightsEnabled;
        }

        /// <summary>
        /// The file type is sent to the procedure as its numeric enum value. The action and
        /// connector exports send the enum name instead.
        /// </summary>
        public async Task<FileContentResult> ExportFactory(ConnectionCredentials connectionCredentials, string factoryId, ExportObjectFileTypes outputForSqlServer)
        {
            // These property names become procedure parameters and also drive the header branch in
            // ExportPlanningObject. Renaming FactoryID would change both the call and the header.
            var exportPlanningObjectModel = new ExportPlanningObjectModel
            {
                PlanningObjectType = PlanningObjectTypes.Factory,
                
                ExportPlanningObjectParameters = new { FactoryID = factoryId, OutputForSqlServer = (int)outputForSqlServer }
            };
            var generatedFileContent = await ExportPlanningObject(connectionCredentials, exportPlanningObjectModel);

            return generatedFileContent;
        }

        public async Task<FileContentResult> ExportProductLine(ConnectionCredentials connectionCredentials, string factoryId, string productLineId, ExportObjectFileTypes outputForSqlServer)
        {
            // Carries FactoryID and ProductLineID but no ProductID, so the header records the
            // source factory and product line only.
            var exportPlanningObjectModel = new ExportPlanningObjectModel
            {
                PlanningObjectType = PlanningObjectTypes.ProductLine,
                
                ExportPlanningObjectParameters = new { FactoryID = factoryId, ProductLineID = productLineId, OutputForSqlServer = (int)outputForSqlServer }
            };
            var generatedFileContent = await ExportPlanningObject(connectionCredentials, exportPlanningObjectModel);

            return generatedFileContent;
        }

        public async Task<FileContentResult> ExportProduct(ConnectionCredentials connectionCredentials, string factoryId, string productLineId, string productId, ExportObjectFileTypes outputForSqlServer)
        {
            // The presence of ProductID selects the fullest header branch, which records factory,
            // product line and product.
            var exportPlanningObjectModel = new ExportPlanningObjectModel
            {
                PlanningObjectType = PlanningObjectTypes.Product,
                
                ExportPlanningObjectParameters = new { FactoryID = factoryId, ProductLineID = productLineId, ProductID = productId, OutputForSqlServer = (int)outputForSqlServer }
            };
            var generatedFileContent = await ExportPlanningObject(connectionCredentials, exportPlanningObjectModel);

            return generatedFileContent;
        }

        /// <summary>
        /// Runs the named procedure with the anonymous object's properties as parameters and the
        /// caller's username. It then appends the Command column of every row, each followed by a
        /// line break. No rows give an empty string, and a database null in Command gives an empty
        /// line.
        /// </summary>
        public async Task<string> ExportObject(ConnectionCredentials connectionCredentials, string operation, object parameters)
        {
            var result = new StringBuilder();
            await using SqlConnection connection = await _msSqlService.CreateSqlConnectionAsync(_clusterConnector.GetConnectionString(connectionCredentials));
            await using SqlCommand command = await _clusterConnector.PrepareCommand(connectionCredentials: connectionCredentials, connection: connection, operation: operation, parameters: parameters, username: connectionCredentials.Username);

            // Sequential access streams each row's columns in order. Only the one named column is
            // read per row, so that order is kept.
            await using SqlDataReader reader = await command.ExecuteReaderAsync(CommandBehavior.SequentialAccess);
            
            while (reader.Read())
            {
                result.AppendLine(reader["Command"].ToString());
            }
            
            return result.ToString();
        }

        public async Task<FileContentResult> ExportTab(ConnectionCredentials connectionCredentials, ExportTabModel model, ExportObjectFileTypes outputForSqlServer)
        {
            // Missing factory, product line or product names are sent as empty strings rather than
            // null.
            string exportedTab = await ExportObject(connectionCredentials, "planning.spEXPORT_Tab", new
            {
                Factory = model.Factory ?? string.Empty,
                ProductLine = model.ProductLine ?? string.Empty,
                Product = model.Product ?? string.Empty,
                TabID = model.TabID
            });
            
            return await GetFileContentAsync(exportedTab);
        }

        public async Task<FileContentResult> ExportPipeline(ConnectionCredentials connectionCredentials, string pipelineId, ExportObjectFileTypes outputForSqlServer)
        {
            // Only the pipeline id is passed. Unlike the planning-object exports, no header is
            // added before the rows.
            string exportedPipeline = await ExportObject(connectionCredentials, "system.spEXPORT_Pipeline", new { PipelineId = pipelineId });
            
            return await GetFileContentAsync(exportedPipeline);
        }

        public async Task<FileContentResult> ExportList(ConnectionCredentials connectionCredentials, string listId, ExportObjectFileTypes outputForSqlServer)
        {
            string exportedList = await ExportObject(connectionCredentials, "planning.spEXPORT_List", new { ListID = listId });
            
            return await GetFileContentAsync(exportedList);
        }

        public async Task<FileContentResult> ExportFormat(ConnectionCredentials connectionCredentials, string formatId, ExportObjectFileTypes outputForSqlServer)
        {
            string exportedFormat = await ExportObject(connectionCredentials, "planning.spEXPORT_Format", new { FormatID = formatId });
            
            return await GetFileContentAsync(exportedFormat);
        }

        public async Task<FileContentResult> ExportActionsToFile(ConnectionCredentials connectionCredentials, string actionIds, ExportObjectFileTypes outputForSqlServer)
        {
            // The file type goes to the procedure as its enum name, so JSON is sent as the text
            // "JSON" and not as a number.
            string exportedAction = await ExportObject(connectionCredentials, "system.spEXPORT_Action", new { ActionIDs = actionIds, OutputForSqlServer = outputForSqlServer.ToString() });
            
            return await GetFileContentAsync(exportedAction);
        }

        /// <summary>
        /// Returns the joined text itself rather than a file, so callers can work with it directly.
        /// ExportConnector wraps the same text as a download.
        /// </summary>
        public async Task<string> ExportConnectorToJSON(ConnectionCredentials connectionCredentials, string sourceSystemId, string sourceSystemType, string moduleId, ExportObjectFileTypes outputForSqlServer)
        {
            string exportedConnector = await ExportObject(connectionCredentials, "system.spEXPORT_Connector", new { 
                    SourceSystemID = sourceSystemId,
                    SourceSystemType = sourceSystemType,
                    ModuleID = moduleId,
                    OutputForSqlServer = outputForSqlServer.ToString()
                });
            
            return exportedConnector;
        }

        public async Task<FileContentResult> ExportConnector(ConnectionCredentials connectionCredentials, string sourceSystemId, string sourceSystemType, string moduleId, ExportObjectFileTypes outputForSqlServer)
        {
            string exportedConnector = await ExportConnectorToJSON(connectionCredentials, sourceSystemId, sourceSystemType, moduleId, outputForSqlServer);
            
            return await GetFileContentAsync(exportedConnector);
        }

        /// <summary>
        /// Returns the module export as text. ExportModule turns the same text into a download.
        /// </summary>
        public async Task<string> ExportModuleToJSON(ConnectionCredentials connectionCredentials, string moduleId)
        {
            string exportedModules = await ExportObject(connectionCredentials, "system.spEXPORT_Module", new { ModuleId = moduleId });
            
            return exportedModules;
        }

        /// <summary>
        /// Calls the same procedure as ExportActionsToFile but always requests the JSON output
        /// type, and returns the text instead of a file.
        /// </summary>
        public async Task<string> ExportActionsToJSON(ConnectionCredentials connectionCredentials, string actionIds)
        {
            string exportedActions = await ExportObject(connectionCredentials, "system.spEXPORT_Action", new { ActionIDs = actionIds, OutputForSqlServer = ExportObjectFileTypes.JSON.ToString() });
            
            return exportedActions;
        }

        public async Task<FileContentResult> ExportModule(ConnectionCredentials connectionCredentials, string moduleId)
        {
            string exportedModule = await ExportModuleToJSON(connectionCredentials, moduleId);

            return await GetFileContentAsync(exportedModule);
        }

        /// <summary>
        ///     This method is responsible for Generating a file and return it as FileResult
        /// </summary>
        private async Task<FileContentResult> GetFileContentAsync(string exportedFileContentString)
        {
            // Encodes with the BOM-less UTF-8 encoding, so the first byte of the result is the
            // first character of the export.
            byte[] contentBytes = DefaultFileEncoding.GetBytes(exportedFileContentString);

            using var stream = new MemoryStream(contentBytes);
            await stream.WriteAsync(contentBytes, 0, contentBytes.Length);
            stream.Position = 0;

            // The result is served as application/octet-stream with no download file name set, so
            // the caller decides what the saved file is called.
            return new FileContentResult(stream.ToArray(), "application/octet-stream");
        }

        public async Task<ExecuteSqlCommandResult> ImportFactory(ConnectionCredentials connectionCredentials, string factoryId, IFormFile planningObjectFile)
        {
            var importPlanningObjectModel = new ImportObjectModel
            {
                ImportObjectParameters = new Dictionary<ImportObjectParameters, string> {
                    { ImportObjectParameters.Username, connectionCredentials.Username },
                    { ImportObjectParameters.FactoryID, factoryId }
                },
                
                ObjectFile = planningObjectFile
            };
            var executeSqlCommandResult = await ImportRENLARELObject(connectionCredentials, importPlanningObjectModel, MaxFileSizeInMegabytes);

            return executeSqlCommandResult;
        }

        /// <summary>
        /// Path route. The script is read straight from disk with the same encoding and the same
        /// DECLARE rewriting, without the extension and size checks that the upload route applies.
        /// </summary>
        public async Task<ExecuteSqlCommandResult> ImportFactory(ConnectionCredentials connectionCredentials, string factoryId, string filePath)
        {
            var importObjectParameters = new Dictionary<ImportObjectParameters, string> {
                { ImportObjectParameters.Username, connectionCredentials.Username },
                { ImportObjectParameters.FactoryID, factoryId }
            };
            var executeSqlCommandResult = await ImportPlanningObject(connectionCredentials, filePath, importObjectParameters);

            return executeSqlCommandResult;
        }

        public async Task<ExecuteSqlCommandResult> ImportProductLine(ConnectionCredentials connectionCredentials, string factoryId, string productLineId, IFormFile planningObjectFile)
        {
            var importPlanningObjectModel = new ImportObjectModel
            {
                ImportObjectParameters = new Dictionary<ImportObjectParameters, string> {
                    { ImportObjectParameters.Username, connectionCredentials.Username },
                    { ImportObjectParameters.FactoryID, factoryId },
                    { ImportObjectParameters.ProductLineID, productLineId },
                },
                
                ObjectFile = planningObjectFile
            };
            var executeSqlCommandResult = await ImportRENLARELObject(connectionCredentials, importPlanningObjectModel, MaxFileSizeInMegabytes);

            return executeSqlCommandResult;
        }

        public async Task<ExecuteSqlCommandResult> ImportProductLine(ConnectionCredentials connectionCredentials, string factoryId, string productLineId, string filePath)
        {
            var importObjectParameters = new Dictionary<ImportObjectParameters, string> {
                { ImportObjectParameters.Username, connectionCredentials.Username },
                { ImportObjectParameters.FactoryID, factoryId },
                { ImportObjectParameters.ProductLineID, productLineId },
            };
            var executeSqlCommandResult = await ImportPlanningObject(connectionCredentials, filePath, importObjectParameters);

            return executeSqlCommandResult;
        }

        public async Task<ExecuteSqlCommandResult> ImportProduct(ConnectionCredentials connectionCredentials, string factoryId, string productLineId, string productId, IFormFile planningObjectFile)
        {
            // Products take their size limit from user preferences instead of the fixed constant.
            // The long value is narrowed to int before ImportRENLARELObject multiplies it into
            // bytes.
            long maxFileSizeInMegabytes = await _userPreferenceService.GetProductFileSizeLimitInMegabytes(connectionCredentials);
            var importPlanningObjectModel = new ImportObjectModel
            {
                ImportObjectParameters = new Dictionary<ImportObjectParameters, string> {
                    { ImportObjectParameters.Username, connectionCredentials.Username },
                    { ImportObjectParameters.FactoryID, factoryId },
                    { ImportObjectParameters.ProductLineID, productLineId },
                    { ImportObjectParameters.ProductID, productId },
                },
                
                ObjectFile = planningObjectFile
            };
            var executeSqlCommandResult = await ImportRENLARELObject(connectionCredentials, importPlanningObjectModel, (int)maxFileSizeInMegabytes);

            return executeSqlCommandResult;
        }

        public async Task<ExecuteSqlCommandResult> ImportProduct(ConnectionCredentials connectionCredentials, string factoryId, string productLineId, string productId, string filePath)
        {
            var importObjectParameters = new Dictionary<ImportObjectParameters, string> {
                { ImportObjectParameters.Username, connectionCredentials.Username },
                { ImportObjectParameters.FactoryID, factoryId },
                { ImportObjectParameters.ProductLineID, productLineId },
                { ImportObjectParameters.ProductID, productId },
            };
            var executeSqlCommandResult = await ImportPlanningObject(connectionCredentials, filePath, importObjectParameters);

            return executeSqlCommandResult;
        }

        /// <summary>
        /// Builds a commented header, appends every column of the type-specific export procedure's
        /// rows, and returns the whole text as a file.
        /// </summary>
        async Task<FileContentResult> ExportPlanningObject(ConnectionCredentials connectionCredentials, ExportPlanningObjectModel exportPlanningObjectModel)
        {
            // The cluster's DB version comes from the user's preferences and is written into the
            // header as SourceClusterApi.
            var userPreferences = await _userPreferenceService.GetUserPreferences(connectionCredentials);
            var clusterDBVersion = userPreferences.DBVersion;
            string planningObjectType = exportPlanningObjectModel.PlanningObjectType.ToString();
            // Using dynamic lets the anonymous parameter object be probed by property name and
            // then handed to PrepareCommand unchanged.
            dynamic exportParameters = exportPlanningObjectModel.ExportPlanningObjectParameters;
            var generatedFileContentDetail = new StringBuilder();
            
            // Each header line starts with "-- ", so the block is a SQL comment; with that prefix
            // removed it reads as a JSON object. For a product line the header holds Type
            // "productline", SourceCluster, SourceClusterApi, SourceFactory and SourceProductLine.
            generatedFileContentDetail.AppendLine("-- {");
            generatedFileContentDetail.AppendLine($"-- \"Type\": \"{planningObjectType.ToLower()}\",");
            generatedFileContentDetail.AppendLine($"-- \"SourceCluster\": \"{connectionCredentials.ClusterName}\",");
            generatedFileContentDetail.AppendLine($"-- \"SourceClusterApi\": \"{clusterDBVersion}\",");
            // The branches run from most to least specific, so one export writes at most one set
            // of source lines. The last line of each set has no trailing comma, keeping the JSON
            // shape. nameof on the dynamic members only produces the literal names, such as
            // "ProductID".
            if (ExpandoObjectHelper.PropertyExist(exportParameters, nameof(exportParameters.ProductID)))
            {
                generatedFileContentDetail.AppendLine($"-- \"SourceFactory\": \"{exportParameters.FactoryID}\",");
                generatedFileContentDetail.AppendLine($"-- \"SourceProductLine\": \"{exportParameters.ProductLineID}\",");
                generatedFileContentDetail.AppendLine($"-- \"SourceProduct\": \"{exportParameters.ProductID}\"");
            }
            else if (ExpandoObjectHelper.PropertyExist(exportParameters, nameof(exportParameters.ProductLineID)))
            {
                generatedFileContentDetail.AppendLine($"-- \"SourceFactory\": \"{exportParameters.FactoryID}\",");
                generatedFileContentDetail.AppendLine($"-- \"SourceProductLine\": \"{exportParameters.ProductLineID}\"");
            }
            else if (ExpandoObjectHelper.PropertyExist(exportParameters, nameof(exportParameters.FactoryID)))
            {
                generatedFileContentDetail.AppendLine($"-- \"SourceFactory\": \"{exportParameters.FactoryID}\"");
            }
            generatedFileContentDetail.AppendLine("-- }");

            await using SqlConnection connection = await _msSqlService.CreateSqlConnectionAsync(_clusterConnector.GetConnectionString(connectionCredentials));
            // The procedure name is built from the enum name, so Factory gives
            // sx_pf_EXPORT_Factory. A new PlanningObjectTypes member therefore needs a procedure
            // with the matching name.
            await using var command = await _clusterConnector.PrepareCommand(connectionCredentials, connection, $"sx_pf_EXPORT_{planningObjectType}", exportParameters, connectionCredentials.Username);
            await using var reader = await command.ExecuteReaderAsync(CommandBehavior.SequentialAccess);

            // Every column of every row becomes its own line, read left to right as sequential
            // access requires. Two rows with three columns each add six lines after the header.
            while (reader.Read())
            {
                int column;
                for (column = 0; column < reader.FieldCount; column++)
                {
                    generatedFileContentDetail.AppendLine(reader[reader.GetName(column)].ToString());
                }
            }

            var generatedFileContent = await GetFileContentAsync(generatedFileContentDetail.ToString());
            
            return generatedFileContent;
        }

        /// <summary>
        /// Shared upload path. It checks the extension, then the size, before reading anything.
        /// Only then does it decode the file and pass the text and parameters to ImportObject.
        /// </summary>
        async Task<ExecuteSqlCommandResult> ImportRENLARELObject(ConnectionCredentials connectionCredentials, ImportObjectModel importPlanningObjectModel, int maxFileSizeInMegabytes = MaxFileSizeInMegabytes)
        {
            if (!_fileValidatorService.ValidateFileExtension(importPlanningObjectModel.ObjectFile, AllowedImportFileExtensions))
                throw new RenlarelException("Invalid file type. Allowed file extensions: [ " + string.Join(", ", AllowedImportFileExtensions) + " ]");
            // The limit is converted to bytes, so 15 MB gives 15,728,640. The exception text
            // carries only the limit number, such as "15".
            if (!_fileValidatorService.ValidateFileSize(importPlanningObjectModel.ObjectFile, maxFileSizeInMegabytes * 1024 * 1024))
                throw new RenlarelException($"{maxFileSizeInMegabytes}");

            // The upload is decoded as UTF-8. StreamReader's default byte-order-mark detection
            // still recognises a marked file, so a leading mark does not end up in the script
            // text.
            using var reader = new StreamReader(
                importPlanningObjectModel.ObjectFile.OpenReadStream(),
                DefaultFileEncoding
            );

            var sqlScriptContent = await reader.ReadToEndAsync();

            return await ImportObject(connectionCredentials, sqlScriptContent, importPlanningObjectModel.ImportObjectParameters);
        }

        /// <summary>
        /// Reads the whole file at filePath with the shared encoding and forwards its text with the
        /// given parameters to ImportObject.
        /// </summary>
        async Task<ExecuteSqlCommandResult> ImportPlanningObject(ConnectionCredentials connectionCredentials, string filePath, Dictionary<ImportObjectParameters, string> objectParameters)
        {
            using var reader = new StreamReader(
                filePath,
                DefaultFileEncoding
            );

            var sqlScriptContent = await reader.ReadToEndAsync();

            return await ImportObject(connectionCredentials, sqlScriptContent, objectParameters);
        }

        /// <summary>
        /// Substitutes parameter values into the script's own DECLARE lines, then runs the
        /// rewritten script on the cluster. Every import in this class, whether from an upload or a
        /// path, ends here.
        /// </summary>
        async Task<ExecuteSqlCommandResult> ImportObject(ConnectionCredentials connectionCredentials, string sqlScript, Dictionary<ImportObjectParameters, string> scriptParameters)
        {
            // Splits on the platform newline and on a bare \n. On Windows \r\n is matched first,
            // so split lines do not keep a stray carriage return.
            var sqlScriptLines = sqlScript.Split(new string[] { Environment.NewLine, "\n" }, StringSplitOptions.None).ToList();

            // For each parameter, only the first line containing "DECLARE @" plus the enum name,
            // such as DECLARE @FactoryID, is replaced. The whole line is replaced, including any
            // type or default it had. A script without such a line keeps its own value, because
            // nothing is inserted.
            foreach (var scriptParameter in scriptParameters)
            {
                var declareVariable = $"DECLARE @{scriptParameter.Key}";
                for (int i = 0; i <= sqlScriptLines.Count - 1; i++)
                {
                    if (sqlScriptLines[i].Contains(declareVariable))
                    {
                        // Single quotes are doubled so the value stays one SQL string literal: A'B
                        // is written as 'A''B'. A null value is written as an empty literal ''.
                        // Every substituted value is declared as NVARCHAR(255), whatever type the
                        // script used.
                        sqlScriptLines[i] = $"DECLARE @{scriptParameter.Key}\t\tNVARCHAR(255)\t= '{scriptParameter.Value?.Replace("'", "''")}'";
                        break;
                    }
                }
            }

            // Lines are rejoined with the platform newline, so a script read with bare \n line
            // endings on Windows runs with \r\n.
            sqlScript = string.Join(Environment.NewLine, sqlScriptLines);
            string connectionString = _clusterConnector.GetConnectionString(connectionCredentials);
            // The timeout comes from the user's integration setting. The full rewritten text is
            // then executed through the connector's SMO server method with that connection string.
            int timeoutSeconds = await _userPreferenceService.GetIntegrationTimeoutInSeconds(connectionCredentials);
            ExecuteSqlCommandResult result = await _clusterConnector.ExecuteSqlScriptUsingSmoServer(connectionString, timeoutSeconds, sqlScript);

            return result;
        }

        public async Task<ExecuteSqlCommandResult> ImportPipeline(ConnectionCredentials connectionCredentials, string pipelineId, IFormFile objectFile)
        {
            var importPlanningObjectModel = new ImportObjectModel
            {
                ImportObjectParameters = new Dictionary<ImportObjectParameters, string>
                {
                    { ImportObjectParameters.Username, connectionCredentials.Username },
                    { ImportObjectParameters.PipelineID, pipelineId }
                },
                
                ObjectFile = objectFile
            };
            var executeSqlCommandResult = await ImportRENLARELObject(connectionCredentials, importPlanningObjectModel, MaxFileSizeInMegabytes);

            return executeSqlCommandResult;
        }

        public async Task<ExecuteSqlCommandResult> ImportList(ConnectionCredentials connectionCredentials, string listId, IFormFile objectFile)
        {
            var importPlanningObjectModel = new ImportObjectModel
            {
                ImportObjectParameters = new Dictionary<ImportObjectParameters, string>
                {
                    { ImportObjectParameters.Username, connectionCredentials.Username },
                    { ImportObjectParameters.ListID, listId }
                },
                
                ObjectFile = objectFile
            };
            var executeSqlCommandResult = await ImportRENLARELObject(connectionCredentials, importPlanningObjectModel, MaxFileSizeInMegabytes);

            return executeSqlCommandResult;
        }

        public async Task<ExecuteSqlCommandResult> ImportFormat(ConnectionCredentials connectionCredentials, string formatId, IFormFile objectFile)
        {
            var importPlanningObjectModel = new ImportObjectModel
            {
                ImportObjectParameters = new Dictionary<ImportObjectParameters, string>
                {
                    { ImportObjectParameters.Username, connectionCredentials.Username },
                    { ImportObjectParameters.FormatID, formatId }
                },
                
                ObjectFile = objectFile
            };
            var executeSqlCommandResult = await ImportRENLARELObject(connectionCredentials, importPlanningObjectModel, MaxFileSizeInMegabytes);

            return executeSqlCommandResult;
        }

        /// <summary>
        /// Substitutes the username and the three source-system and module values. Any of these
        /// that the script does not declare is left as the script wrote it.
        /// </summary>
        public async Task<ExecuteSqlCommandResult> ImportConnector(ConnectionCredentials connectionCredentials, string sourceSystemId, string sourceSystemType, string moduleId, IFormFile objectFile)
        {
            var importPlanningObjectModel = new ImportObjectModel
            {
                ImportObjectParameters = new Dictionary<ImportObjectParameters, string>
                {
                    { ImportObjectParameters.Username, connectionCredentials.Username },
                    { ImportObjectParameters.SourceSystemID, sourceSystemId },
                    { ImportObjectParameters.SourceSystemType, sourceSystemType },
                    { ImportObjectParameters.ModuleID, moduleId }
                },
                
                ObjectFile = objectFile
            };
            var executeSqlCommandResult = await ImportRENLARELObject(connectionCredentials, importPlanningObjectModel, MaxFileSizeInMegabytes);
            
            return executeSqlCommandResult;
        }

        /// <summary>
        /// Rejects non-.sql uploads before the model is built. It then substitutes the username,
        /// factory, product line and tab ids under the fixed 15 MB limit.
        /// </summary>
        public async Task<ExecuteSqlCommandResult> ImportTab(ConnectionCredentials connectionCredentials, string factoryId, string productLineId, string tabId, IFormFile objectFile)
        {
            if (!_fileValidatorService.ValidateFileExtension(objectFile, AllowedImportFileExtensions))
                throw new RenlarelException("Invalid file type. Allowed file extensions: [ " + string.Join(", ", AllowedImportFileExtensions) + " ]");

            var importPlanningObjectModel = new ImportObjectModel
            {
                ImportObjectParameters = new Dictionary<ImportObjectParameters, string> {
                    { ImportObjectParameters.Username, connectionCredentials.Username },
                    { ImportObjectParameters.FactoryID, factoryId },
                    { ImportObjectParameters.ProductLineID, productLineId },
                    { ImportObjectParameters.TabID, tabId }
                },
                
                ObjectFile = objectFile
            };
            var executeSqlCommandResult = await ImportRENLARELObject(connectionCredentials, importPlanningObjectModel, MaxFileSizeInMegabytes);

            return executeSqlCommandResult;
        }
    }
}
