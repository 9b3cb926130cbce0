/*
 * Exposes HTTP endpoints that list, fetch, import, export, update and delete connectors and their
 * queries for a database addressed by a server and cluster pair. Every action except the
 * content-server listing first turns the server and cluster route values into connection
 * credentials through the inherited GetConnectionCredentials. It then passes them, with the other
 * route or body values, to the connector, import/export or data-source services. Results go back
 * through RenlarelResponse, Ok, NoContent or a file. Only the query test chains several services,
 * in a fixed order, and catches its own errors.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using RENLAREL.Attributes.Authorize;
using RENLAREL.Extensions;
using RENLAREL.Filters.Action;
using RENLAREL.Models.Connectors;
using RENLAREL.Models.Connectors.ContentServer;
using RENLAREL.Models.Controllers;
using RENLAREL.Models.ImportExport;
using RENLAREL.Services;
using RENLAREL.Services.DatabaseSettings;
using RENLAREL.Services.Integration.DataSources;
using Serilog;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RENLAREL.Controllers.DatabaseSettings;

/// <summary>
/// Being on the class, this filter applies to every action below.
/// </summary>
[PreventNullOrEmptyArguments]
public class ConnectorManagementController : RENLARELController
{
    /// <summary>
    /// Handles most connector reads and writes, including content-server fetch and import and query
    /// handling.
    /// </summary>
    private readonly IConnectorService _connectorService;
    /// <summary>
    /// Handles file-based connector export and import.
    /// </summary>
    private readonly IImportExportService _importExportService;
    /// <summary>
    /// Looks up a stored data source by id for the query test.
    /// </summary>
    private readonly IDataSourceService _dataSourceService;
    /// <summary>
    /// Turns a stored data source into the database data source that the query test needs.
    /// </summary>
    private readonly IDataSourceResolver _dataSourceResolver;

    /// <summary>
    /// All dependencies arrive through constructor injection; responseService is not kept here but
    /// is handed to the base class.
    /// </summary>
    public ConnectorManagementController(
        IResponseService responseService,
        IConnectorService connectorService,
        IImportExportService importExportService,
        IDataSourceService dataSourceService,
        IDataSourceResolver dataSourceResolver) : base(responseService)
    {
        _connectorService = connectorService;
        _importExportService = importExportService;
        _dataSourceService = dataSourceService;
        _dataSourceResolver = dataSourceResolver;
    }
    #region GET
    /// <summary>
    /// Returns the service's node collection directly through Ok, not wrapped by RenlarelResponse
    /// as most other reads are.
    /// </summary>
    [HttpGet]
    [RequiresDatabaseAdministratorRight]
    [Route("{server}/{cluster}/tree")]
    public async Task<ActionResult<IReadOnlyCollection<ConnectorTreeViewNode>>> GetTreeView(string server, string cluster)
    {
        var connectionCredentials = GetConnectionCredentials(server, cluster);
        var response = await _connectorService.GetConnectorTreeViewNodes(connectionCredentials);
        return Ok(response);
    }

    /// <summary>
    /// Carries no rights attribute and takes no server or cluster, so no connection credentials are
    /// built; only the language route value reaches the service.
    /// </summary>
    [HttpGet]
    [Route("content-server/connectors/{lang}")]
    public async Task<ActionResult<RenlarelHttpResponse<ContentServerConnectorList>>> GetConnectorsFromContentServer(string lang)
    {
        var response = await _connectorService.FetchConnectorsFromContentServer(lang);
        return RenlarelResponse(response);
    }

    /// <summary>
    /// Responds 204 once the service call completes; any exception from the service is not caught
    /// here.
    /// </summary>
    [HttpPatch]
    [RequiresDatabaseAdministratorRight]
    [Route("{server}/{cluster}/content-server/connectors/import/{lang}")]
    public async Task<ActionResult<RenlarelHttpResponse>> ImportConnectorsFromContentServer(string server, string cluster, string lang, [FromBody] IEnumerable<ContentServerConnectorMetadata> connectors)
    {
        var connectionCredentials = GetConnectionCredentials(server, cluster);
        await _connectorService.ImportConnectorsFromContentServer(connectionCredentials, connectors, lang);
        return NoContent();
    }

    /// <summary>
    /// Takes a whole connector package from the JSON body rather than metadata picked from the
    /// content server.
    /// </summary>
    [HttpPost]
    [RequiresDatabaseAdministratorRight]
    [Route("{server}/{cluster}/connectors/import")]
    public async Task<ActionResult<RenlarelHttpResponse>> ImportConnectorsFromJson(string server, string cluster, [FromBody] ContentServerConnectorPackage connectorPackage)
    {
        var connectionCredentials = GetConnectionCredentials(server, cluster);
        await _connectorService.ImportConnectorsFromJson(connectionCredentials, connectorPackage);
        return NoContent();
    }

    /// <summary>
    /// A connector is identified by the three values sourceSystemId, sourceSystemType and moduleId,
    /// which are passed to the service in that order.
    /// </summary>
    [HttpGet]
    [RequiresDatabaseAdministratorRight]
    [Route("{server}/{cluster}/connector/{sourceSystemId}/{sourceSystemType}/{moduleId}")]
    public async Task<ActionResult<RenlarelHttpResponse<Connector>>> GetConnector(string server, string cluster, string sourceSystemId, string sourceSystemType, string moduleId)
    {
        var connectionCredentials = GetConnectionCredentials(server, cluster);
        var response = await _connectorService.GetConnector(connectionCredentials, sourceSystemId, sourceSystemType, moduleId);
        return RenlarelResponse(response);
    }

    /// <summary>
    /// Guarded by the designer integration right instead of the database administrator right used
    /// on most other actions.
    /// </summary>
    [HttpGet]
    [RequiresDesignerIntegrationRight]
    [Route("{server}/{cluster}/connectors")]
    public async Task<ActionResult<RenlarelHttpResponse<IReadOnlyCollection<Connector>>>> GetAllConnectors(string server, string cluster)
    {
        var connectionCredentials = GetConnectionCredentials(server, cluster);
        var response = await _connectorService.GetAllConnectors(connectionCredentials);
        return RenlarelResponse(response);
    }

    /// <summary>
    /// Despite its name, outputForSqlServer binds as an ExportObjectFileTypes value from the route.
    /// The returned bytes and content type come from the service result, and no download file name
    /// is set.
    /// </summary>
    [HttpGet]
    [RequiresDatabaseAdministratorRight]
    [Route("{server}/{cluster}/connectors/export/{sourceSystemId}/{sourceSystemType}/{moduleId}/{outputForSqlServer}")]
    public async Task<FileContentResult> ExportConnector(string server, string cluster, string sourceSystemId, string sourceSystemType, string moduleId, ExportObjectFileTypes outputForSqlServer)
    {
        var connectionCredentials = GetConnectionCredentials(server, cluster);
        var response = await _importExportService.ExportConnector(connectionCredentials, sourceSystemId, sourceSystemType, moduleId, outputForSqlServer);
        return File(response.FileContents, response.ContentType);
    }
    #endregion

    #region POST
    /// <summary>
    /// The limit is 104857600 bytes, which is 100 × 1024 × 1024, so uploads up to 100 MiB are
    /// accepted.
    /// </summary>
    [HttpPost]
    [RequiresDatabaseAdministratorRight]
    [Route("{server}/{cluster}/{sourceSystemId}/{sourceSystemType}/{moduleId}/import")]
    [RequestSizeLimit(104857600L)]
    public async Task<ActionResult<RenlarelHttpResponse>> ImportConnectorFromLocalFile(string server, string cluster, string sourceSystemId, string sourceSystemType, string moduleId, [FromForm] IFormFile connectorFile)
    {
        var connectionCredentials = GetConnectionCredentials(server, cluster);
        var response = await _importExportService.ImportConnector(connectionCredentials, sourceSystemId, sourceSystemType, moduleId, connectorFile);
        return RenlarelResponse(response);
    }

    /// <summary>
    /// Shares its route with GetAllConnectors; only the HTTP verb tells the two apart.
    /// </summary>
    [HttpPost]
    [RequiresDatabaseAdministratorRight]
    [Route("{server}/{cluster}/connectors")]
    public async Task<ActionResult<RenlarelHttpResponse>> UpdateConnector(string server, string cluster, [FromBody] UpdateConnector updateConnector)
    {
        var connectionCredentials = GetConnectionCredentials(server, cluster);
        var result = await _connectorService.UpdateConnector(connectionCredentials, updateConnector);
        return RenlarelResponse(result);
    }
    #endregion

    #region DELETE
    /// <summary>
    /// The route holds only server and cluster, so the three connector key values are bound from
    /// the request outside the path, such as the query string.
    /// </summary>
    [HttpDelete]
    [RequiresDatabaseAdministratorRight]
    [Route("{server}/{cluster}")]
    public async Task<ActionResult<RenlarelHttpResponse>> DeleteConnector(string server, string cluster, string sourceSystemId, string sourceSystemType, string moduleId)
    {
        var connectionCredentials = GetConnectionCredentials(server, cluster);
        await _connectorService.DeleteConnector(connectionCredentials, sourceSystemId, sourceSystemType, moduleId);
        return NoContent();
    }
    #endregion

    #region Query
    [HttpGet]
    [RequiresDatabaseAdministratorRight]
    [Route("{server}/{cluster}/connector-queries/{sourceSystemId}/{sourceSystemType}/{moduleId}/{queryName}")]
    public async Task<ActionResult<RenlarelHttpResponse<ConnectorQuery>>> GetConnectorQuery(string server, string cluster, string sourceSystemId, string sourceSystemType, string moduleId, string queryName)
    {
        var connectionCredentials = GetConnectionCredentials(server, cluster);
        // The route's sourceSystemType is copied into the SourceTypeId property of the lookup
        // object.
        var getConnectorQuery = new GetConnectorQuery { SourceSystemId = sourceSystemId, SourceTypeId = sourceSystemType, ModuleId = moduleId, QueryName = queryName };
        var response = await _connectorService.GetConnectorQuery(connectionCredentials, getConnectorQuery);
        return RenlarelResponse(response);
    }

    /// <summary>
    /// Although the endpoint is a POST, it calls the service's update method for the posted query.
    /// </summary>
    [HttpPost]
    [RequiresDatabaseAdministratorRight]
    [Route("{server}/{cluster}/connector-queries")]
    public async Task<ActionResult<RenlarelHttpResponse>> PostConnectorQuery(string server, string cluster, [FromBody] ConnectorQuery connectorQuery)
    {
        var connectionCredentials = GetConnectionCredentials(server, cluster);
        var result = await _connectorService.UpdateConnectorQuery(connectionCredentials, connectorQuery);
        return RenlarelResponse(result);
    }

    [HttpGet]
    [RequiresDatabaseAdministratorRight]
    [Route("{server}/{cluster}/connector-queries/{queryName}/query-fields/{moduleId}")]
    public async Task<ActionResult<RenlarelHttpResponse<IReadOnlyCollection<ConnectorQueryField>>>> GetConnectorQueryFields(string server, string cluster, string queryName, string moduleId)
    {
        var connectionCredentials = GetConnectionCredentials(server, cluster);
        // The service takes moduleId before queryName, the reverse of their order in the route.
        var response = await _connectorService.GetConnectorQueryFields(connectionCredentials, moduleId, queryName);
        return RenlarelResponse(response);
    }

    /// <summary>
    /// The only action with its own error handling: any failure in the three service steps becomes
    /// a 400 response instead of propagating.
    /// </summary>
    [HttpPost]
    [RequiresDatabaseAdministratorRight]
    [Route("{server}/{cluster}/connector-query/test")]
    public async Task<ActionResult<IReadOnlyCollection<IDictionary<string, object>>>> TestConnectorQuery(string server, string cluster, [FromBody] TestConnectorQuery testConnectorQuery)
    {
        var connectionCredentials = GetConnectionCredentials(server, cluster);
        try
        {
            // The data source id comes from the body's Parameters. If Parameters is null, the
            // resulting exception is caught below like any other.
            var dataSource = await _dataSourceService.GetDataSource(connectionCredentials, testConnectorQuery.Parameters.DataSourceID);
            // Must follow the lookup above, since the resolver needs the stored data source it
            // returned.
            var databaseDataSource = await _dataSourceResolver.GetDatabaseDataSource(connectionCredentials, dataSource);
            // The test runs against the resolved database data source rather than the stored
            // record.
            var response = await _connectorService.TestConnectorQuery(connectionCredentials, testConnectorQuery, databaseDataSource);
            return Ok(response);
        }
        catch (System.Exception ex)
        {
            // Logs the exception object so its details are kept, then echoes the full message to
            // the caller.
            Log.Error(ex, $"An error appeared when trying to test the connector query: ");
            return BadRequest($"An error appeared when trying to test the connector query: {ex.GetFullMessage()}");
        }
    }
    #endregion
}
