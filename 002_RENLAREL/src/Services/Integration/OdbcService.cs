/*
 * Lists ODBC data source names from the Windows registry and copies the rows returned by an ODBC
 * query into a table on a target SQL Server cluster. The DSN lookups open the current-user or
 * local-machine hive, walk down to the data sources key and return each value name with its driver
 * text; on non-Windows systems they return null. BulkCopy runs the source script, then streams
 * each result set through a new SqlBulkCopy on a new target connection and returns the summed row
 * count.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using RENLAREL.Models;
using Serilog;

namespace RENLAREL.Services.Integration
{
    public class OdbcService : IOdbcService
    {
        private readonly IClusterConnector _clusterConnector;
        private readonly ISqlService _sqlService;
        public Func<string, Task> SqlInfoMessageHandler { get; set; }

        private string _logInfo => $"[RENLARELCustomBulkCopy] {DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture)}";

        /// <summary>
        /// Split into its four path segments and opened one level at a time by GetRegisteredDSNs.
        /// </summary>
        private readonly string _DSNLocation = @"SOFTWARE\ODBC\Odbc.ini\ODBC Data Sources";
        public OdbcService(IClusterConnector clusterConnector, ISqlService sqlService)
        {
            _clusterConnector = clusterConnector;
            _sqlService = sqlService;
        }

        public IDictionary<string, string> GetListOfUserDNS()
        {
            if (!OperatingSystem.IsWindows())
                return null;

            return GetListOfDSN(RegistryHive.CurrentUser);
        }

        public IDictionary<string, string> GetListOfSystemDNS()
        {
            if (!OperatingSystem.IsWindows())
                return null;

            return GetListOfDSN(RegistryHive.LocalMachine);
        }

        private IDictionary<string, string> GetListOfDSN(RegistryHive registryHive)
        {
            if (!OperatingSystem.IsWindows())
                return null;

            // On a 64-bit OS the 64-bit view is read even from a 32-bit process, so DSNs
            // registered for 64-bit drivers are listed.
            var registryView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;

            using (var registryKey = RegistryKey.OpenBaseKey(registryHive, registryView))
            {
                return GetRegisteredDSNs(registryKey);
            }
        }

        private IDictionary<string, string> GetRegisteredDSNs(RegistryKey registryKey)
        {
            if (!OperatingSystem.IsWindows())
                return null;

            var dsnDictionary = new Dictionary<string, string>();
            var dsnLocationKeys = _DSNLocation.Split(@"\", StringSplitOptions.RemoveEmptyEntries);

            var dsnLocationKey = registryKey;
            foreach (var key in dsnLocationKeys)
            {
                // If any level is missing the result is null, not an empty dictionary, so callers
                // must handle both.
                dsnLocationKey = dsnLocationKey.OpenSubKey(key);
                if (dsnLocationKey == null)
                    return null;
            }

            var dataSourceNames = dsnLocationKey.GetValueNames();
            foreach (var name in dataSourceNames)
            {
                var driverObject = dsnLocationKey.GetValue(name);
                // Values whose data is null are skipped; the rest are stored as text.
                if (driverObject != null) dsnDictionary.Add(name, driverObject.ToString());
            }
            return dsnDictionary;
        }

        public async Task<int> BulkCopy(OdbcConnection sourceConnection, BulkCopyModel model)
        {
            OdbcConnection ownedConnection = null;
            try
            {
                var result = 0;
                var options = model.Options;
                // Without options the timeout comes from the shared command timeout constant and
                // BatchSize keeps the BulkCopyOptions default.
                if (options == null)
                {
                    options = new BulkCopyOptions();
                    options.Timeout = Constants.ClusterConnector.CommandTimeoutInSeconds;
                }

                // Only a connection created here is tracked in ownedConnection, so the finally
                // block disposes it while a caller's connection is left open.
                if (sourceConnection == null)
                    sourceConnection = ownedConnection = new OdbcConnection(model.SourceConnectionString);               

                // A handler set on the model takes precedence over the one set on this service.
                var messageHandler = model.SqlInfoMessageHandler ?? this.SqlInfoMessageHandler;
                if (messageHandler != null)
                    sourceConnection.InfoMessage += async (sender, e) => await messageHandler(e.Message);

                // A connection that is already open is used as it is.
                if (sourceConnection.State == ConnectionState.Closed)
                    await sourceConnection.OpenAsync();

                var command = new OdbcCommand(model.SourceSqlScript, sourceConnection);
                command.CommandTimeout = options.Timeout;

                using (var dataReader = command.ExecuteReader())
                {
                    // Column names come from the first result set only and are reused for every
                    // later result set.
                    var sourceColumnNames = Enumerable.Range(0, dataReader.FieldCount).Select(dataReader.GetName).ToList();
                    var destinationTableColumnNames = (await _clusterConnector.GetTableColumnInfo(model.TargetConnectionCredentials, model.TargetTableName).ToListAsync()).Select(column => column.Name);

                    // NextResultAsync at the end of each pass moves to the next set; when that set
                    // is empty or there is none, HasRows is false and the loop ends. An empty
                    // first set returns 0 without touching the target.
                    while (dataReader.HasRows)
                    {                       
                        // A separate target connection and bulk copy are created for every result
                        // set.
                        using (var sqlConnection = await _sqlService.CreateRENLARELCustomSqlConnectionAsync(_clusterConnector.GetConnectionString(model.TargetConnectionCredentials, null)))
                        {
                            if (sqlConnection.State == ConnectionState.Closed)
                                await sqlConnection.OpenAsync();

                            using (var sqlBulkCopy = new SqlBulkCopy(sqlConnection, SqlBulkCopyOptions.TableLock, null))
                            {
                                sqlBulkCopy.DestinationTableName = model.TargetTableName;
                                // Streaming makes SqlBulkCopy pull rows from the reader as it
                                // sends them instead of loading the whole set first.
                                sqlBulkCopy.EnableStreaming = true;
                                sqlBulkCopy.BatchSize = options.BatchSize;
                                sqlBulkCopy.BulkCopyTimeout = options.Timeout;

                                foreach (var columnName in sourceColumnNames)
                                {
                                    // Matching ignores case, so source "CustomerId" maps to target
                                    // "customerid"; a source column with no match gets no mapping
                                    // and is not copied.
                                    var destinationColumnName = destinationTableColumnNames.FirstOrDefault(destinationColumnName => destinationColumnName.Equals(columnName, StringComparison.OrdinalIgnoreCase));
                                    if (!string.IsNullOrEmpty(destinationColumnName))
                                        sqlBulkCopy.ColumnMappings.Add(new SqlBulkCopyColumnMapping(columnName, destinationColumnName));
                                }

                                await sqlBulkCopy.WriteToServerAsync(dataReader);
                                // Counts add up across result sets: sets of 100 and 50 rows return
                                // 150.
                                result += sqlBulkCopy.RowsCopied;

                                await dataReader.NextResultAsync();
                            }
                        }
                    }
                    return result;
                }
            }
            catch (Exception ex)
            {
                // The error is logged with the target cluster name, then rethrown unchanged to the
                // caller.
                Log.Error(ex, $"Error when retrieving data from MSSQL data source to the target database {model.TargetConnectionCredentials.ClusterName}: ");
                throw;
            }
            finally
            {
                ownedConnection?.Dispose();
            }
        }
    }
}
