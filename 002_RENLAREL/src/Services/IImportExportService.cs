/*
 * Declares moving planning objects between the database and files. Most exports take object ids
 * plus an ExportObjectFileTypes choice and return a FileContentResult, while the connector, module
 * and action variants can return a string. IsExportAvailable answers with a bool. Imports take ids
 * plus an uploaded IFormFile; factories, product lines and products also accept a file path; and
 * every import returns one ExecuteSqlCommandResult.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using RENLAREL.Models;
using RENLAREL.Models.ImportExport;
using RENLAREL.Models.Planning;

namespace RENLAREL.Services;

public interface IImportExportService
{
    /// <summary>
    /// All three ids default to null, so a call may pass none, some or all of them.
    /// </summary>
    Task<bool> IsExportAvailable(ConnectionCredentials connectionCredentials, string? factoryId = null, string? productLineId = null, string? productId = null);

    /*
     * EXPORT METHODS
     */
    Task<FileContentResult> ExportFactory(ConnectionCredentials connectionCredentials, string factoryId, ExportObjectFileTypes outputForSqlServer);
    
    /// <summary>
    /// Each deeper level repeats the ids above it; for example, a product export needs the factory,
    /// product line and product ids.
    /// </summary>
    Task<FileContentResult> ExportProductLine(ConnectionCredentials connectionCredentials, string factoryId,
        string productLineId, ExportObjectFileTypes outputForSqlServer);
    
    Task<FileContentResult> ExportProduct(ConnectionCredentials connectionCredentials, string factoryId,
        string productLineId, string productId, ExportObjectFileTypes outputForSqlServer);
    
    /// <summary>
    /// The only export that takes a model object rather than separate ids.
    /// </summary>
    Task<FileContentResult> ExportTab(ConnectionCredentials connectionCredentials, ExportTabModel model,
     ExportObjectFileTypes outputForSqlServer);
    
    Task<FileContentResult> ExportPipeline(ConnectionCredentials connectionCredentials, string pipelineId , ExportObjectFileTypes outputForSqlServer);

    Task<FileContentResult> ExportList(ConnectionCredentials connectionCredentials, string listId, ExportObjectFileTypes outputForSqlServer);
    
    Task<FileContentResult> ExportFormat(ConnectionCredentials connectionCredentials, string formatId, ExportObjectFileTypes outputForSqlServer);
    
    /// <summary>
    /// actionIds is a single string here, unlike the IReadOnlyCollection&lt;string&gt; that
    /// IActionService.DeleteActions takes.
    /// </summary>
    Task<FileContentResult> ExportActionsToFile(ConnectionCredentials connectionCredentials, string actionIds, ExportObjectFileTypes outputForSqlServer);
    
    /// <summary>
    /// A connector is addressed by source system id, source system type and module id together.
    /// </summary>
    Task<FileContentResult> ExportConnector(ConnectionCredentials connectionCredentials, string sourceSystemId, string sourceSystemType, string moduleId, ExportObjectFileTypes outputForSqlServer);
    /// <summary>
    /// This variant defaults outputForSqlServer to ExportObjectFileTypes.JSON, while
    /// ExportConnector requires it.
    /// </summary>
    Task<string> ExportConnectorToJSON(ConnectionCredentials connectionCredentials, string sourceSystemId, string sourceSystemType, string moduleId, ExportObjectFileTypes outputForSqlServer = ExportObjectFileTypes.JSON);
    /// <summary>
    /// ExportModule, ExportModuleToJSON and ExportActionsToJSON take no ExportObjectFileTypes
    /// argument.
    /// </summary>
    Task<FileContentResult> ExportModule(ConnectionCredentials connectionCredentials, string moduleId);
    Task<string> ExportModuleToJSON(ConnectionCredentials connectionCredentials, string moduleId);
    Task<string> ExportActionsToJSON(ConnectionCredentials connectionCredentials, string actionIds);

    /*
     * IMPORT METHODS
     */
    
    Task<ExecuteSqlCommandResult> ImportFactory(ConnectionCredentials connectionCredentials, string factoryId,
        IFormFile planningObjectFile);
    
    /// <summary>
    /// Factory, product line and product each have an IFormFile overload and a filePath overload
    /// with the same ids, and the last argument's type picks which one runs.
    /// </summary>
    Task<ExecuteSqlCommandResult> ImportFactory(ConnectionCredentials connectionCredentials, string factoryId,
        string filePath);
    
    Task<ExecuteSqlCommandResult> ImportProductLine(ConnectionCredentials connectionCredentials, string factoryId,
        string productLineId, IFormFile planningObjectFile);
    
    Task<ExecuteSqlCommandResult> ImportProductLine(ConnectionCredentials connectionCredentials, string factoryId,
        string productLineId, string filePath);
    
    Task<ExecuteSqlCommandResult> ImportProduct(ConnectionCredentials connectionCredentials, string factoryId,
        string productLineId, string productId, IFormFile planningObjectFile);
    
    Task<ExecuteSqlCommandResult> ImportProduct(ConnectionCredentials connectionCredentials, string factoryId,
        string productLineId, string productId, string filePath);
    
    /// <summary>
    /// Pipeline, list, format, connector and tab imports accept only an uploaded IFormFile.
    /// </summary>
    Task<ExecuteSqlCommandResult> ImportPipeline(ConnectionCredentials connectionCredentials, string pipelineId, IFormFile objectFile);

    Task<ExecuteSqlCommandResult> ImportList(ConnectionCredentials connectionCredentials, string listId, IFormFile objectFile);

    Task<ExecuteSqlCommandResult> ImportFormat(ConnectionCredentials connectionCredentials, string formatId, IFormFile objectFile);
    
    Task<ExecuteSqlCommandResult> ImportConnector(ConnectionCredentials connectionCredentials, string sourceSystemId, 
        string sourceSystemType, string moduleId, IFormFile objectFile);

    /// <summary>
    /// Takes a factory, a product line and a tab id but no product id.
    /// </summary>
    Task<ExecuteSqlCommandResult> ImportTab(ConnectionCredentials connectionCredentials, string factoryId,
        string productLineId, string tabId, IFormFile objectFile);
}
