using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RENLAREL.Models;
using RENLAREL.Models.AppConfiguration;
using RENLAREL.Models.Integration.DataSources;
using RENLAREL.Services.DatabaseSettings;

namespace RENLAREL.Services.Integration.DataSources
{
    /// <summary>
    /// Builds the concrete data source (MSSQL, Oracle, ODBC, SAP, Azure storage, the app's own database)
    /// from its source type and its connection values.
    /// </summary>
    public class DataSourceResolver : IDataSourceResolver
    {
        private readonly IMsSqlService _msSqlService;
        private readonly IConnectorService _connectorService;
        private readonly IUserPreferenceService _userPreferenceService;
        private readonly IConfigurationService _configurationService;
        private readonly ISapService _sapService;
        private readonly IOptionsSnapshot<ExternalLicenses> _externalLicenses;

        public DataSourceResolver(IMsSqlService msSqlService,
            IConnectorService connectorService,
            IUserPreferenceService userPreferenceService,
            IConfigurationService configurationService,
            ISapService sapService,
            IOptionsSnapshot<ExternalLicenses> externalLicenses)
        {
            _msSqlService = msSqlService;
            _connectorService = connectorService;
            _userPreferenceService = userPreferenceService;
            _configurationService = configurationService;
            _sapService = sapService;
            _externalLicenses = externalLicenses;
        }

        public async Task<IDatabaseDataSource> ResolveDatabaseDataSource(ConnectionCredentials connectionCredentials, JObject dataSourceData)
        {
            return await ResolveDataSource(connectionCredentials, dataSourceData) as IDatabaseDataSource;
        }

        /// <summary>
        /// Resolves a data source sent by the client: either a stored data source (with ConnectionValuesJSON)
        /// or the connection values themselves with their SourceType.
        /// </summary>
        public async Task<IDataSource> ResolveDataSource(ConnectionCredentials connectionCredentials, JObject dataSourceData)
        {
            if (dataSourceData == null)
            {
                return null;
            }

            var sourceType = dataSourceData.GetValue(nameof(DataSource.SourceType), StringComparison.OrdinalIgnoreCase)?.ToString();
            var connectionValues = dataSourceData.GetValue(nameof(DataSource.ConnectionValuesJSON), StringComparison.OrdinalIgnoreCase)?.ToString();

            var dataSource = await DeserializeDataSourceConnection(connectionCredentials, sourceType,
                string.IsNullOrEmpty(connectionValues) ? dataSourceData.ToString() : connectionValues);

            if (dataSource != null)
            {
                dataSource.DataSourceID ??= dataSourceData.GetValue(nameof(DataSource.DataSourceID), StringComparison.OrdinalIgnoreCase)?.ToString();
                dataSource.DataSourceName ??= dataSourceData.GetValue(nameof(DataSource.DataSourceName), StringComparison.OrdinalIgnoreCase)?.ToString();
            }

            return dataSource;
        }

        public async Task<IDataSource> ResolveDataSource(ConnectionCredentials connectionCredentials, DataSource dataSource)
        {
            if (dataSource == null)
            {
                return null;
            }

            var resolved = await DeserializeDataSourceConnection(connectionCredentials, dataSource.SourceType, dataSource.ConnectionValuesJSON);

            if (resolved != null)
            {
                resolved.DataSourceID ??= dataSource.DataSourceID;
                resolved.DataSourceName ??= dataSource.DataSourceName;
            }

            return resolved;
        }

        public async Task<IDataSource> DeserializeDataSourceConnection(ConnectionCredentials clusterCredentials, string sourceType, string connectionValuesJSON)
        {
            var commandTimeout = await _userPreferenceService.GetIntegrationTimeoutInSeconds(clusterCredentials);

            IDataSource dataSource = sourceType?.ToUpperInvariant() switch
            {
                "MSSQL" => new MSSQLDataSource(_msSqlService, _connectorService, commandTimeout),
                "ORACLE" => new OracleDataSource(_connectorService, commandTimeout),
                "ODBC" => new ODBCDataSource(_connectorService, commandTimeout),
                "SAP" => new SapDirectDataSource(_sapService, _externalLicenses),
                "AZURESTORAGE" => new AzureStorageDataSource(),
                "DEFAULT" => new RENLARELDefaultDataSource(),
                _ => null
            };

            if (dataSource == null)
            {
                return null;
            }

            if (!string.IsNullOrEmpty(connectionValuesJSON))
            {
                JsonConvert.PopulateObject(connectionValuesJSON, dataSource);
            }

            if (dataSource is RENLARELDefaultDataSource defaultDataSource && string.IsNullOrEmpty(defaultDataSource.CustomConnectionString))
            {
                defaultDataSource.CustomConnectionString = _configurationService.GetConnectionString(clusterCredentials.ServerName, clusterCredentials.ClusterName);
            }

            return dataSource;
        }

        public async Task<IDatabaseDataSource> GetDatabaseDataSource(ConnectionCredentials clusterCredentials, DataSource dataSource)
        {
            return await ResolveDataSource(clusterCredentials, dataSource) as IDatabaseDataSource;
        }
    }
}
