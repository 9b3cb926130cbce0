/*
 * Reads and writes connector definitions and their named SQL queries through stored procedures on
 * a cluster connection, and reshapes the flat connector-tree rows into tree nodes, filtered query
 * lists and source-system lists. Most methods pass the credentials and an anonymous parameter
 * object to the cluster connector and return its result unchanged. UpdateConnector first posts the
 * edited details under the original key and then, only when the source system ID or type changed,
 * moves the connector to the new key. Content-server imports fetch packages and post each
 * connector before its queries. TestConnectorQuery fills script variables, reads the user's
 * timeout and runs the query through the SQL query service.
 */
using RENLAREL.Models;
using RENLAREL.Models.Connectors;
using RENLAREL.Models.Connectors.ContentServer;
using RENLAREL.Models.Integration;
using RENLAREL.Models.Integration.DataSources;
using RENLAREL.Models.Modules;
using RENLAREL.Services.Cache;

namespace RENLAREL.Services.DatabaseSettings;

public class ConnectorService(
    IContentServerService contentServerService,
    IClusterConnector clusterConnector,
    IMsSqlService msSqlService,
    ISqlQueryService sqlQueryService,
    IAppInfoService appInfoService,
    IUserPreferenceService userPreferenceService) : IConnectorService
{
    private readonly IContentServerService _contentServerService = contentServerService;
    private readonly IClusterConnector _clusterConnector = clusterConnector;
    private readonly IMsSqlService _msSqlService = msSqlService;
    private readonly ISqlQueryService _sqlQueryService = sqlQueryService;
    private readonly IAppInfoService _appInfoService = appInfoService;
    private readonly IUserPreferenceService _userPreferenceService = userPreferenceService;

    /// <summary>
    /// Looks up one connector by its source system, source type and module, which together act as
    /// the connector's key throughout this class.
    /// </summary>
    public async Task<GetStoredProcedureResult<Connector>> GetConnector(ConnectionCredentials connectionCredentials, string sourceSystemId, string sourceTypeId, string moduleId)
    {
        GetStoredProcedureResult<Connector> result = await _clusterConnector.Get<Connector>(
            connectionCredentials,
            "system.spGET_Connector",
            new
            {
                SourceSystemID = sourceSystemId,
                SourceSystemType = sourceTypeId,
                ModuleID = moduleId
            }
        );
        return result;
    }

    public async Task<GetStoredProcedureResult<IReadOnlyCollection<Connector>>> GetAllConnectors(ConnectionCredentials connectionCredentials)
    {
        // Calls the same procedure as GetConnector but with no parameters, and returns its rows as
        // a collection.
        GetStoredProcedureResult<IReadOnlyCollection<Connector>> result = await _clusterConnector.GetCollection<Connector>(
            connectionCredentials,
            "system.spGET_Connector",
            new { }
        );
        return result;
    }

    public async Task<GetStoredProcedureResult<IReadOnlyCollection<ConnectorTreeView>>> GetConnectorTree(ConnectionCredentials connectionCredentials)
    {
        GetStoredProcedureResult<IReadOnlyCollection<ConnectorTreeView>> result = await _clusterConnector.GetCollection<ConnectorTreeView>(
            connectionCredentials,
            "system.spGET_ConnectorTree",
            new { }
        );

        return result;
    }

    /// <summary>
    /// Builds a two-level tree from the flat rows: rows with an empty SourceSystemID are dropped
    /// and the rest are grouped by the three key fields. Each group becomes a connector node whose
    /// children hold one query per query name, picked as the highest ConnectorVersion. For example,
    /// rows (S1, T1, M1, "Orders", v1) and (S1, T1, M1, "Orders", v2) give one node "S1 | T1 | M1"
    /// with Id "S1_T1_M1" and a single child "Orders" with Id "S1_T1_M1_0".
    /// </summary>
    public async Task<IReadOnlyCollection<ConnectorTreeViewNode>> GetConnectorTreeViewNodes(ConnectionCredentials connectionCredentials)
    {
        var connectorTreeResult = await GetConnectorTree(connectionCredentials);

        var connectors = connectorTreeResult.Data
            .Where(n => !string.IsNullOrEmpty(n.SourceSystemID))!
            .ToLookup(n => new { n.SourceSystemID, n.SourceSystemType, n.ModuleID });

        var connectorTreeView = connectors
            .Select(connector => new ConnectorTreeViewNode
            {
                Text = $"{connector.Key.SourceSystemID} | {connector.Key.SourceSystemType} | {connector.Key.ModuleID}",
                Id = $"{connector.Key.SourceSystemID}_{connector.Key.SourceSystemType}_{connector.Key.ModuleID}".ToString(),
                HasChildren = true,
                Type = "connector",
                DataUrlField = "",
                DataImageUrlField = "/assets/images/connector.svg",
                Expanded = false,
                SourceSystemId = connector.Key.SourceSystemID,
                SourceSystemType = connector.Key.SourceSystemType,
                ModuleId = connector.Key.ModuleID,
                Items = connector
                    .GroupBy(query => query.QueryName).Select(q => q.MaxBy(query => query.ConnectorVersion))
                    .Select(
                        (query, index) => new ConnectorTreeViewNode
                        {
                            Text = query.QueryName,
                            Id = $"{connector.Key.SourceSystemID}_{connector.Key.SourceSystemType}_{connector.Key.ModuleID}_{index.ToString()}",
                            HasChildren = false,
                            Type = "query",
                            DataUrlField = "",
                            Expanded = false,
                            SourceSystemId = connector.Key.SourceSystemID,
                            SourceSystemType = connector.Key.SourceSystemType,
                            QueryName = query.QueryName,
                            ModuleId = connector.Key.ModuleID
                        }
                    ).ToArray()
            }).ToList();

        return connectorTreeView.AsReadOnly();
    }

    /// <summary>
    /// Removes the connector identified by the three key fields in a single procedure call.
    /// </summary>
    public async Task<ExecuteSqlCommandResult> DeleteConnector(ConnectionCredentials connectionCredentials, string sourceSystemId, string sourceSystemType, string moduleId)
    {
        ExecuteSqlCommandResult result = await _clusterConnector.ExecuteAsync(
            connectionCredentials,
            "system.spDELETE_Connector",
            new
            {
                SourceSystemID = sourceSystemId,
                SourceSystemType = sourceSystemType,
                ModuleID = moduleId
            }
        );
        return result;
    }

    /// <summary>
    /// When UpdatedConnector is null the original connector is used as the changed one, so the key
    /// comparison below is false and only the post runs.
    /// </summary>
    public async Task<IReadOnlyCollection<ExecuteSqlCommandResult>> UpdateConnector(ConnectionCredentials connectionCredentials, UpdateConnector updateConnector)
    {
        var sourceConnector = updateConnector.Connector;
        var connectorWithChanges = updateConnector.UpdatedConnector ?? updateConnector.Connector;
        
        // Only source system ID and type count as a key change; ModuleID is always taken from the
        // original, and a module change alone triggers no move.
        bool shouldUpdateConnector = sourceConnector.SourceSystemID != connectorWithChanges.SourceSystemID ||
                                     sourceConnector.SourceSystemType != connectorWithChanges.SourceSystemType;

        var results = new List<ExecuteSqlCommandResult>();
        
        // The post writes the new details under the old key, so it must run before the move, which
        // then carries the updated connector to its new ID and type.
        results.Add(
            await PostConnector(
                connectionCredentials,
                new Connector
                {
                    ConnectorDescription = connectorWithChanges.ConnectorDescription,
                    ConnectorDescriptionURL = connectorWithChanges.ConnectorDescriptionURL,
                    ConnectorShortDescription = connectorWithChanges.ConnectorShortDescription,
                    ConnectorVersion = connectorWithChanges.ConnectorVersion,
                    Manufacturer = connectorWithChanges.Manufacturer,
                    ModuleID = sourceConnector.ModuleID,
                    SourceSystemID = sourceConnector.SourceSystemID,
                    SourceSystemType = sourceConnector.SourceSystemType,
                }));
        
        if (shouldUpdateConnector)
        {
            results.Add(await MoveConnector(connectionCredentials, sourceConnector, connectorWithChanges));
        }

        // The list holds one result, or two when a move ran, with the post's result first.
        return results;
    }

    /// <summary>
    /// Sends all eight connector fields; UpdateConnector and the content-server import both write
    /// connectors through this method.
    /// </summary>
    public async Task<ExecuteSqlCommandResult> PostConnector(ConnectionCredentials connectionCredentials, Connector connector)
    {
        ExecuteSqlCommandResult result = await _clusterConnector.ExecuteAsync(
            connectionCredentials,
            "system.spPOST_Connector",
            new
            {
                Manufacturer = connector.Manufacturer,
                SourceSystemID = connector.SourceSystemID,
                SourceSystemType = connector.SourceSystemType,
                ModuleID = connector.ModuleID,
                ConnectorDescription = connector.ConnectorDescription,
                ConnectorShortDescription = connector.ConnectorShortDescription,
                ConnectorVersion = connector.ConnectorVersion,
                ConnectorDescriptionURL = connector.ConnectorDescriptionURL
            }
        );
        return result;
    }

    /// <summary>
    /// Unlike the other lookups, this one passes a cancellation token through to the cluster
    /// connector.
    /// </summary>
    public async Task<GetStoredProcedureResult<ConnectorQuery>> GetConnectorQuery(
        ConnectionCredentials connectionCredentials,
        GetConnectorQuery model,
        CancellationToken ct = default)
    {
        GetStoredProcedureResult<ConnectorQuery> result = await _clusterConnector
            .Get<ConnectorQuery>(
                connectionCredentials,
                "system.spGET_ConnectorQuery",
                new
                {
                    SourceSystemID = model.SourceSystemId,
                    SourceSystemType = model.SourceTypeId,
                    ModuleID = model.ModuleId,
                    QueryName = model.QueryName
                },
                ct: ct
            );
        return result;
    }

    /// <summary>
    /// Posts one named query under its connector key; the Constraint parameter is always sent as an
    /// empty string.
    /// </summary>
    public async Task<ExecuteSqlCommandResult> UpdateConnectorQuery(ConnectionCredentials connectionCredentials, ConnectorQuery connectorQuery)
    {
        ExecuteSqlCommandResult result = await _clusterConnector.ExecuteAsync(
            connectionCredentials,
            "system.spPOST_ConnectorQuery",
            new
            {
                SourceSystemID = connectorQuery.SourceSystemID,
                SourceSystemType = connectorQuery.SourceSystemType,
                ModuleID = connectorQuery.ModuleID,
                QueryName = connectorQuery.QueryName,
                QuerySQL = connectorQuery.QuerySQL,
                Constraint = ""
            }
        );
        return result;
    }

    /// <summary>
    /// Filters only by module and query name, so fields are shared by every source system and type
    /// that use that module and query name.
    /// </summary>
    public async Task<GetStoredProcedureResult<IReadOnlyCollection<ConnectorQueryField>>> GetConnectorQueryFields(
        ConnectionCredentials connectionCredentials,
        string moduleId,
        string queryName)
    {
        GetStoredProcedureResult<IReadOnlyCollection<ConnectorQueryField>> result = await _clusterConnector.GetCollection<ConnectorQueryField>(
            connectionCredentials,
            "system.spGET_ConnectorQueryFields",
            new
            {
                ModuleID = moduleId,
                QueryName = queryName
            }
        );
        return result;
    }

    /// <summary>
    /// Runs a connector query against a data source without storing it: script variables get the
    /// company, the data source ID as text, the current Unix time in milliseconds, and the four
    /// period values padded by FormatNumericValue, so a start month of "3" becomes "03".
    /// </summary>
    public async Task<IReadOnlyCollection<IDictionary<string, object>>> TestConnectorQuery(
        ConnectionCredentials connectionCredentials,
        TestConnectorQuery testConnectorQuery,
        IDatabaseDataSource databaseDataSource
    )
    {
        DateTimeOffset now = DateTimeOffset.Now;
        var currentTimeInMillis = now.ToUnixTimeMilliseconds();

        var sqlScriptWithVariables = _msSqlService.ApplyVariablesToSqlScript(testConnectorQuery.Query,
            new SqlScriptVariables(testConnectorQuery.Parameters.Company,
                databaseDataSource.DataSourceID.ToString(), currentTimeInMillis,
                FormatNumericValue(testConnectorQuery.Parameters.PeriodYearStart),
                FormatNumericValue(testConnectorQuery.Parameters.PeriodMonthStart),
                FormatNumericValue(testConnectorQuery.Parameters.PeriodYearEnd),
                FormatNumericValue(testConnectorQuery.Parameters.PeriodMonthEnd)));

        // The timeout comes from the user's preferences for this connection and is passed to the
        // query as its command timeout.
        var commandTimeout = await _userPreferenceService.GetIntegrationTimeoutInSeconds(
            connectionCredentials
        );
        
        // Adds the data source key and company as string-typed columns, so every test row carries
        // where it came from.
        var customColumns =  new CustomColumns
        {
            { CustomColumnKeys.DATASOURCEKEY, (typeof(string), databaseDataSource.DataSourceID) },
            { CustomColumnKeys.COMPANY, (typeof(string), testConnectorQuery.Parameters.Company) }
        };
        
        return await _sqlQueryService.TestSqlQuery(
            databaseDataSource,
            new TestSqlQueryModel
            {
                SqlQuery = sqlScriptWithVariables,
                TopRows = testConnectorQuery.TopRows,
                CommandTimeout = commandTimeout,
                CustomColumns = customColumns
            });
    }

    /// <summary>
    /// Applies the same latest-version-per-query-name rule as the tree nodes, but returns the raw
    /// rows for one connector key picked by exact match on all three fields; an unknown key gives
    /// an empty list.
    /// </summary>
    public async Task<IReadOnlyCollection<ConnectorTreeView>> GetConnectorQueries(
        ConnectionCredentials connectionCredentials,
        string sourceSystemId,
        string sourceTypeId,
        string moduleId)
    {
        var connectorTreeResult = await GetConnectorTree(connectionCredentials);

        var connectorTreeView = connectorTreeResult.Data
            .Where(query => query.SourceSystemID == sourceSystemId &&
                            query.SourceSystemType == sourceTypeId &&
                            query.ModuleID == moduleId)
            .GroupBy(query => query.QueryName)
            .Select(q => q.MaxBy(query => query.ConnectorVersion)).ToList();

        return connectorTreeView.AsReadOnly();
    }

    /// <summary>
    /// Asks the content server for the connector list in the given language, passing the running
    /// app version along.
    /// </summary>
    public async Task<ContentServerConnectorList> FetchConnectorsFromContentServer(string lang)
    {
        string appVersion = _appInfoService.GetAppVersion();
        return await _contentServerService.FetchFromContentServer<ContentServerConnectorList>("moduleconnector/list", lang, appVersion);
    }

    /// <summary>
    /// Each selected connector is downloaded by its ConnectorVersionKey, and each package is passed
    /// to ImportConnectorsFromJson with the credentials the import helper supplies.
    /// </summary>
    public async Task ImportConnectorsFromContentServer(ConnectionCredentials connectionCredentials, IEnumerable<ContentServerConnectorMetadata> connectors, string lang)
    {
        await _contentServerService.ImportFromContentServer<ContentServerConnectorMetadata, ContentServerConnectorPackage>(
            connectionCredentials,
            "moduleconnector/download",
            lang,
            connectors,
            connector => connector.ConnectorVersionKey,
            async (connectionCredentials, connectorPackage) => await ImportConnectorsFromJson(connectionCredentials, connectorPackage)
        );
    }

    /// <summary>
    /// Only the first connector in a package is imported; a package with no connector does nothing.
    /// The connector is posted first, then each of its queries is posted one at a time under the
    /// same key, and all returned results are discarded.
    /// </summary>
    public async Task ImportConnectorsFromJson(ConnectionCredentials connectionCredentials, ContentServerConnectorPackage connectorPackage)
    {
        var connectorDetails = connectorPackage.Connector.FirstOrDefault();
        if (connectorDetails is null)
        {
            return;
        }

        var connector = new Connector
        {
            Manufacturer = connectorDetails.Manufacturer,
            SourceSystemID = connectorDetails.SourceSystemID,
            SourceSystemType = connectorDetails.SourceSystemType,
            ModuleID = connectorDetails.ModuleID,
            ConnectorDescription = connectorDetails.ConnectorDescription,
            ConnectorShortDescription = connectorDetails.ConnectorShortDescription,
            ConnectorVersion = connectorDetails.ConnectorVersion,
            ConnectorDescriptionURL = connectorDetails.ConnectorDescriptionURL
        };

        _ = await PostConnector(connectionCredentials, connector);

        var connectorQueries = connectorDetails.ConnectorQueries.Select(query => new ConnectorQuery
        {
            SourceSystemID = connectorDetails.SourceSystemID,
            SourceSystemType = connectorDetails.SourceSystemType,
            ModuleID = connectorDetails.ModuleID,
            QueryName = query.QueryName,
            QuerySQL = query.Query
        });

        foreach (var query in connectorQueries)
        {
            _ = await UpdateConnectorQuery(connectionCredentials, query);
        }
    }

    /// <summary>
    /// Groups the non-empty tree rows by source system ID and type only, so one source system lists
    /// every module it has a connector for, each module once. For example, rows (S1, T1, M1) and
    /// (S1, T1, M2) give one system named "S1(T1)" with modules M1 and M2.
    /// </summary>
    public async Task<IReadOnlyCollection<SourceSystem>> GetLocalSourceSystems(ConnectionCredentials connectionCredentials)
    {
        var connectorTreeResult = await GetConnectorTree(connectionCredentials);

        var connectors = connectorTreeResult.Data
            .Where(n => !string.IsNullOrEmpty(n.SourceSystemID))!
            .ToLookup(n => new { n.SourceSystemID, n.SourceSystemType });

        var localSourceSystems = connectors
            .Select(connector => new SourceSystem
            {
                SourceType = connector.Key.SourceSystemType,
                ShortName = connector.Key.SourceSystemID,
                Name = connector.Key.SourceSystemID + "(" + connector.Key.SourceSystemType + ")",
                Modules = connector.DistinctBy(module => module.ModuleID).Select(module => new RENLAREL.Models.Modules.Module
                {
                    ModuleID = module.ModuleID
                }).ToList()
            }).ToList();

        return localSourceSystems.AsReadOnly();
    }

    /// <summary>
    /// Changes a connector's source system ID and type while its module stays the same, identifying
    /// it by the old key.
    /// </summary>
    private async Task<ExecuteSqlCommandResult> MoveConnector(
       ConnectionCredentials connectionCredentials,
       Connector sourceConnector,
       Connector targetConnector)
    {
        ExecuteSqlCommandResult result = await _clusterConnector.ExecuteAsync(
            connectionCredentials,
            "system.spMOVE_Connector",
            new
            {
                SourceSystemID = sourceConnector.SourceSystemID,
                SourceSystemType = sourceConnector.SourceSystemType,
                ModuleID = sourceConnector.ModuleID,
                NewSourceSystemID = targetConnector.SourceSystemID,
                NewSourceSystemType = targetConnector.SourceSystemType
            }
        );
        return result;
    }

    /// <summary>
    /// Pads an integer below ten with a leading zero, so "7" becomes "07" and "12" stays "12"; text
    /// that does not parse as an integer is returned unchanged, while a parsed value is rewritten,
    /// so " 007" becomes "07".
    /// </summary>
    private string FormatNumericValue(string value)
    {
        var parseResult = int.TryParse(value, out var integerValue);

        if (!parseResult)
        {
            return value;
        }

        return integerValue < 10 ? $"0{integerValue}" : $"{integerValue}";
    }
}
