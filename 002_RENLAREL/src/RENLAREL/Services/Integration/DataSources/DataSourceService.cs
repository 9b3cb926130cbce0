/*
 * Reads, adds and deletes data-source records through stored procedures on the cluster connection,
 * encrypting the connection-values JSON on write and decrypting it on read. Every read goes
 * through GetDataSources, which decrypts each queried row and then puts a built-in default entry
 * (ID "0") first in the list. That entry is built from the configured connection string for the
 * caller's server and cluster, so a returned list is never empty. Writes and deletes first fetch
 * the caller's integration timeout from user preferences and pass it as the command timeout.
 */
using RENLAREL.Extensions;
using RENLAREL.Models;
using RENLAREL.Models.Integration.DataSources;
using RENLAREL.Services.Encryption;
using System.Threading.Tasks;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Linq;

namespace RENLAREL.Services.Integration.DataSources
{
    public class DataSourceService : IDataSourceService
    {
        private readonly IClusterConnector _clusterConnector;
        private readonly IOCTEncryptionProvider _renlarelEncryptionProvider;
        private readonly IConfigurationService _configurationService;
        private readonly IUserPreferenceService _userPreferenceService;

        /// <summary>
        /// ID of the built-in default entry; it also prefixes that entry's display name.
        /// </summary>
        private const string DefaultDataSourceID = "0";

        public DataSourceService(
            IClusterConnector clusterConnector,
            IOCTEncryptionProvider renlarelEncryptionProvider,
            IConfigurationService configurationService,
            IUserPreferenceService userPreferenceService)
        {
            _clusterConnector = clusterConnector;
            _renlarelEncryptionProvider = renlarelEncryptionProvider;
            _configurationService = configurationService;
            _userPreferenceService = userPreferenceService;
        }

        public async Task<IReadOnlyCollection<DataSource>> GetAllDataSources(ConnectionCredentials connectionCredentials)
        {
            var dataSources = await GetDataSources(connectionCredentials);
            return dataSources;
        }

        public async Task<DataSource> GetDataSource(ConnectionCredentials connectionCredentials, string dataSourceID)
        {
            // A null or empty ID returns null without any database call.
            if (string.IsNullOrEmpty(dataSourceID))
            {
                return null;
            }

            // The list from GetDataSources always starts with the default entry, so FirstOrDefault
            // returns it for ID "0" ahead of any stored row with the same ID; an unknown ID gives
            // null.
            var dataSources = await GetDataSources(connectionCredentials, dataSourceID);
            return dataSources.FirstOrDefault(dataSource => dataSource.DataSourceID == dataSourceID);
        }

        public async Task<string> PostDataSource(ConnectionCredentials connectionCredentials, IDataSource dataSource)
        {
            var targetDataSourceID = dataSource.DataSourceID;
            var commandTimeout = await GetIntegrationTimeout(connectionCredentials);

            var dataSourceToAdd = new DataSource
            {
                DataSourceID = targetDataSourceID,
                DataSourceName = dataSource.DataSourceName,
                ConnectionValuesJSON = JsonConvert.SerializeObject(dataSource),
                SourceType = dataSource.SourceType
            };

            await _clusterConnector.ExecuteAsync(
                          connectionCredentials,
                          "system.spPOST_Datasource",
                          new
                          {
                              dataSourceToAdd.DataSourceID,
                              dataSourceToAdd.DataSourceName,
                              dataSourceToAdd.SourceType,
                              ConnectionValuesJSON = await _renlarelEncryptionProvider.Encrypt(connectionCredentials, dataSourceToAdd.ConnectionValuesJSON),
                          },
                          commandTimeout: commandTimeout);

            // The caller-supplied ID is returned as is; nothing from the procedure's result is
            // read.
            return targetDataSourceID;
        }

        public async Task<ExecuteSqlCommandResult> DeleteDataSource(ConnectionCredentials connectionCredentials, string dataSourceID)
        {
            int commandTimeout = await GetIntegrationTimeout(connectionCredentials);
            var result = await _clusterConnector.ExecuteAsync(
                connectionCredentials,
                "system.spDELETE_Datasource",
                new { DataSourceID = dataSourceID },
                commandTimeout: commandTimeout);

            // The procedure's result is returned unchanged; this method does not check that a row
            // was removed.
            return result;
        }

        private async Task<IReadOnlyCollection<DataSource>> GetDataSources(ConnectionCredentials connectionCredentials, string dataSourceID = null)
        {
            var renlarelMasterDataSource = GetDefaultDataSource(connectionCredentials.ServerName, connectionCredentials.ClusterName);

            var queriedDataSources = await _clusterConnector.GetCollection<DataSource>(
                     connectionCredentials,
                     "system.spGET_Datasources",
                     new { DataSourceID = dataSourceID ?? string.Empty })
                    .SelectAwait(async (ds) => await DecryptConnectionValuesJSON(connectionCredentials, ds))
                    .ToData();

            var dataSources = new List<DataSource>(queriedDataSources);

            // The default entry is built fresh on each call and never stored, so it always sits at
            // index 0 ahead of the queried rows.
            dataSources.Insert(0, renlarelMasterDataSource);

            return dataSources;
        }

        private async Task<DataSource> DecryptConnectionValuesJSON(ConnectionCredentials connectionCredentials, DataSource ds)
        {
            // Newtonsoft serializes an empty anonymous object as "{}".
            var emptyJson = JsonConvert.SerializeObject(new { });
            bool IsClearText(string jsonString) => jsonString == emptyJson;

            var connectionValuesJSON = ds.ConnectionValuesJSON;
            // Null, empty or "{}" values are treated as not encrypted and set to "{}"; anything
            // else is decrypted. The row is changed in place and returned. Example: a stored "{}"
            // stays "{}" and Decrypt is not called.
            ds.ConnectionValuesJSON = !string.IsNullOrEmpty(connectionValuesJSON) && !IsClearText(connectionValuesJSON)
                                          ? await _renlarelEncryptionProvider.Decrypt(connectionCredentials, connectionValuesJSON)
                                          : emptyJson;
            return ds;
        }

        /// <summary>
        /// Builds the default entry from the configured connection string; for cluster "C" on
        /// server "S" the name is "0 - C on S", and its JSON carries the connection string
        /// unencrypted.
        /// </summary>
        public DataSource GetDefaultDataSource(string server, string cluster)
        {
            var defaultConnection = new RENLARELDefaultDataSource
            {
                DataSourceID = "0",
                DataSourceName = $"{DefaultDataSourceID} - {cluster} on {server}",
                CustomConnectionString = _configurationService.GetConnectionString(server, cluster)
            };

            return new DataSource
            {
                DataSourceID = defaultConnection.DataSourceID,
                SourceType = "MSSQL",
                DataSourceName = defaultConnection.DataSourceName,
                ConnectionValuesJSON = JsonConvert.SerializeObject(defaultConnection)
            };
        }

        private async Task<int> GetIntegrationTimeout(ConnectionCredentials connectionCredentials)
        {
            // The value is in seconds and is read again on every write or delete, so a changed
            // preference applies to the next call.
            var commandTimeout = await _userPreferenceService.GetIntegrationTimeoutInSeconds(connectionCredentials);
            return commandTimeout;
        }
    }
}
