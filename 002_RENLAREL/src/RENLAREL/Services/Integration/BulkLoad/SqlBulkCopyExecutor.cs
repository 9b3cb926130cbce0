using System.Data.Common;
using System.Data.Odbc;
using Microsoft.Data.SqlClient;
using Oracle.ManagedDataAccess.Client;
using RENLAREL.Models;
using RENLAREL.Services.Integration.DataSources;

namespace RENLAREL.Services.Integration.BulkLoad
{
    /// <summary>
    /// Runs the source script of a <see cref="BulkCopyModel"/> on its source system (MSSQL, Oracle or ODBC)
    /// and copies the rows it returns into the target table (MSSQL, Oracle or ODBC).
    /// </summary>
    public class SqlBulkCopyExecutor : ISqlBulkCopyExecutor
    {
        private readonly IClusterConnector _clusterConnector;
        private readonly IOracleService _oracleService;
        private readonly IOdbcService _odbcService;

        public SqlBulkCopyExecutor(IClusterConnector clusterConnector, IOracleService oracleService, IOdbcService odbcService)
        {
            _clusterConnector = clusterConnector;
            _oracleService = oracleService;
            _odbcService = odbcService;
        }

        public async Task<int> ExecuteBulkCopy(BulkCopyModel bulkCopyModel, CancellationToken cancellationToken)
        {
            await using var sourceConnection = CreateSourceConnection(bulkCopyModel);
            await sourceConnection.OpenAsync(cancellationToken);

            await using var command = sourceConnection.CreateCommand();
            command.CommandText = bulkCopyModel.SourceSqlScript;
            if (bulkCopyModel.Options?.Timeout > 0)
            {
                command.CommandTimeout = bulkCopyModel.Options.Timeout;
            }

            await using var dataReader = await command.ExecuteReaderAsync(cancellationToken);

            return bulkCopyModel.TargetSystemType?.ToUpperInvariant() switch
            {
                "ORACLE" => await _oracleService.ExecuteBulkCopy(bulkCopyModel, dataReader, cancellationToken),
                "ODBC" => await _odbcService.ExecuteDataTransfer(bulkCopyModel, dataReader, cancellationToken),
                _ => await _clusterConnector.ExecuteBulkCopy(bulkCopyModel, dataReader, cancellationToken)
            };
        }

        private static DbConnection CreateSourceConnection(BulkCopyModel model)
        {
            switch (model.SourceSystemType?.ToUpperInvariant())
            {
                case "ORACLE":
                    var oracleConnection = new OracleConnection(model.SourceConnectionString);
                    if (model.OracleInfoMessageHandler != null)
                    {
                        oracleConnection.InfoMessage += async (_, e) => await model.OracleInfoMessageHandler(e);
                    }
                    return oracleConnection;
                case "ODBC":
                    var odbcConnection = new OdbcConnection(model.SourceConnectionString);
                    if (model.OdbcInfoMessageHandler != null)
                    {
                        odbcConnection.InfoMessage += async (_, e) => await model.OdbcInfoMessageHandler(e);
                    }
                    return odbcConnection;
                case "MSSQL":
                case "DEFAULT":
                    var sqlConnection = new SqlConnection(model.SourceConnectionString);
                    if (model.SqlInfoMessageHandler != null)
                    {
                        sqlConnection.InfoMessage += async (_, e) => await model.SqlInfoMessageHandler(e);
                    }
                    return sqlConnection;
                default:
                    throw new NotSupportedException($"Source system type '{model.SourceSystemType}' is not supported for bulk copy.");
            }
        }
    }
}
