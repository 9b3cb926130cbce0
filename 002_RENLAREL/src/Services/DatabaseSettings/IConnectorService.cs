/*
 * Declares connector management against a database chosen by connection credentials. A connector
 * is addressed by source system, source type and module id. Connectors can be read singly, listed,
 * shown as a tree, posted, updated and deleted, and imported from a content server list or a JSON
 * package. Each connector has queries, and a query's definition and fields can be read and
 * updated. A query can also be test-run against a database data source.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RENLAREL.Models;
using RENLAREL.Models.Connectors;
using RENLAREL.Models.Connectors.ContentServer;
using RENLAREL.Models.Integration;
using RENLAREL.Models.Integration.DataSources;

namespace RENLAREL.Services.DatabaseSettings
{
	public interface IConnectorService
	{
		Task<GetStoredProcedureResult<Connector>> GetConnector(
			ConnectionCredentials connectionCredentials, string sourceSystemId, string sourceTypeId, string moduleId);
		Task<GetStoredProcedureResult<IReadOnlyCollection<Connector>>> GetAllConnectors(ConnectionCredentials connectionCredentials);
		Task<GetStoredProcedureResult<IReadOnlyCollection<ConnectorTreeView>>> GetConnectorTree(
            ConnectionCredentials connectionCredentials);
		/// <summary>
		/// Unlike GetConnectorTree, the node form comes back as a plain collection without a result
		/// wrapper.
		/// </summary>
		Task<IReadOnlyCollection<ConnectorTreeViewNode>> GetConnectorTreeViewNodes(ConnectionCredentials connectionCredentials);
		Task<ExecuteSqlCommandResult> DeleteConnector(ConnectionCredentials connectionCredentials, string sourceSystemId, string sourceSystemType, string moduleId);
		/// <summary>
		/// An update returns a collection of command results, not a single one as post and delete
		/// do.
		/// </summary>
		Task<IReadOnlyCollection<ExecuteSqlCommandResult>> UpdateConnector(ConnectionCredentials connectionCredentials, UpdateConnector updateConnector);
		Task<ExecuteSqlCommandResult> PostConnector(ConnectionCredentials connectionCredentials, Connector connector);
		Task<IReadOnlyCollection<ConnectorTreeView>> GetConnectorQueries(
            ConnectionCredentials connectionCredentials, string sourceSystemId, string sourceTypeId, string moduleId);
		/// <summary>
		/// The token defaults to CancellationToken.None, so a caller that omits it cannot cancel
		/// the read.
		/// </summary>
		Task<GetStoredProcedureResult<ConnectorQuery>> GetConnectorQuery(ConnectionCredentials connectionCredentials, GetConnectorQuery model, CancellationToken ct = default);
		Task<ExecuteSqlCommandResult> UpdateConnectorQuery(
            ConnectionCredentials connectionCredentials, ConnectorQuery connectorQuery);
		Task<GetStoredProcedureResult<IReadOnlyCollection<ConnectorQueryField>>> GetConnectorQueryFields(ConnectionCredentials connectionCredentials, string moduleId, string queryName);
		/// <summary>
		/// Test rows come back as string-keyed dictionaries of object values, one per row.
		/// </summary>
		Task<IReadOnlyCollection<IDictionary<string, object>>> TestConnectorQuery(ConnectionCredentials connectionCredentials, TestConnectorQuery testConnectorQuery, IDatabaseDataSource databaseDataSource);
		Task<ContentServerConnectorList> FetchConnectorsFromContentServer(string lang);
		Task ImportConnectorsFromContentServer(ConnectionCredentials connectionCredentials, IEnumerable<ContentServerConnectorMetadata> connectors, string lang);
		Task ImportConnectorsFromJson(ConnectionCredentials connectionCredentials, ContentServerConnectorPackage connectorPackage);
		Task<IReadOnlyCollection<SourceSystem>> GetLocalSourceSystems(ConnectionCredentials connectionCredentials);
	}
}
