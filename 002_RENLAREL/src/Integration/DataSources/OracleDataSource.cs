/*
 * Describes one Oracle data source: it builds ADO.NET and JDBC connection strings from its stored
 * settings, tests connectivity, and reads database names and company rows. Company reads take
 * their SQL from the connector service rather than from this class, then map each row through the
 * column helpers at the bottom, which turn absent or unparsable values into null. Every command it
 * runs uses CommandTimeoutInSec. Settings properties are serialized, while the service and the
 * timeout carry JsonIgnore.
 */
using System.Text;
using Serilog;
using RENLAREL.Services.DatabaseSettings;
using Microsoft.Data.SqlClient;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;
using RENLAREL.Models.Connectors;
using System.Data.Common;
using Newtonsoft.Json.Linq;
using RENLAREL.Models.Integration.Companies;
using RENLAREL.Extensions;
using RENLAREL.Exceptions;

namespace RENLAREL.Models.Integration.DataSources
{
    public class OracleDataSource : IDatabaseDataSource
    {
        /// <summary>
        /// Excluded from JSON so serializing the data source writes only its connection settings.
        /// </summary>
        [JsonIgnore]
        private readonly IConnectorService _connectorService;

        public string DataSourceID { get; set; }
        public string DataSourceName { get; set; }
        public string Servername { get; set; }
        public bool IsPortSelected { get; set; }
        public string PortOrInstance { get; set; }
        public bool IsWindowsAuth { get; set; }
        public bool IsDatabaseNameProvided { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Database { get; set; }
        public string CustomConnectionString { get; set; }
        public string SourceType => "ORACLE";

        [JsonIgnore]
        public const string JDBCDriver = "oracle.jdbc.driver.OracleDriver";

        /// <summary>
        /// Names removed from the GetAllDatabasesAsync result; nothing is ever added here, so
        /// nothing is filtered.
        /// </summary>
        [JsonIgnore]
        private readonly List<string> SystemDatabases = new List<string>();

        /// <summary>
        /// Applied to each OracleCommand this class creates; set once by the constructor.
        /// </summary>
        [JsonIgnore]
        public int CommandTimeoutInSec { get; set; }

        public OracleDataSource(IConnectorService connectorService, int commandTimeoutInSec)
        {
            _connectorService = connectorService;
            CommandTimeoutInSec = commandTimeoutInSec;
        }

        /// <summary>
        /// A non-blank CustomConnectionString wins outright and the other fields are ignored.
        /// Otherwise, for example, Servername "db01", port "1521", Database "ORCL" and user "u"/"p"
        /// give "Data Source=db01:1521/ORCL;User ID=u;Password=p;".
        /// </summary>
        public string GetConnectionString()
        {
            if (!string.IsNullOrWhiteSpace(CustomConnectionString))
            {
                return CustomConnectionString;
            }

            StringBuilder oracleConnectionSb = new StringBuilder("Data Source=" + this.Servername);

            // PortOrInstance is appended only when IsPortSelected is true; an empty Database adds
            // no "/" segment.
            if (IsPortSelected)
            {
                oracleConnectionSb.Append($":{PortOrInstance}");
            }

            if (!string.IsNullOrEmpty(Database))
            {
                oracleConnectionSb.Append($"/{Database}");
            }

            oracleConnectionSb.Append(";");

            if (IsWindowsAuth)
            {
                oracleConnectionSb.Append($"User ID=/;"); // This is the syntax in Oracle DB for Windows authentication.
            }
            else
            {
                oracleConnectionSb.Append($"User ID={Username};Password={Password};");
            }

            return oracleConnectionSb.ToString();
        }

        private OracleConnection Connect()
        {
            var connectionString = GetConnectionString();
            Log.Warning($"===== Oracle connection string before trying to open the connection: '{connectionString?.ObfuscateConnectionStringPassword()}' =====");
            return new OracleConnection(connectionString);
        }

        /// <summary>
        /// Returns null on success and a readable message on failure, so callers check for null
        /// rather than catching exceptions.
        /// </summary>
        public string TestConnection()
        {
            using var connection = Connect();
            try
            {
                connection.Open();
            }
            catch (SqlException ex)
            {
                Log.Error($"An SQL Exception occurred while testing connection to Oracle Server: {ex.Message}");
                // Known error numbers map to fixed hints; any other number falls back to the
                // exception's own message.
                return ex.Number switch
                {
                    -1 => "Maybe the instance is misspelled (ErrorCode -1)",
                    53 => "The database server couldn't be found or is not reachable (ErrorCode 53)",
                    1225 => "The port is wrong, the SQL Browser isn't started or the TCP/IP protocol is deactivated (ErrorCode 1225)",
                    4060 => "The database is not reachable or couldn't be opened (ErrorCode 4060)",
                    18456 => "Login failed (ErrorCode 18456)",
                    _ => ex.Message
                };
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"An Exception occured while testing the connection to the Oracle Server: ");
                return ex.Message;
            }

            // Open returned without throwing, yet the state is checked once more before reporting
            // success.
            if (connection.State == System.Data.ConnectionState.Open)
            {
                return null;
            }

            return "Couldn't open the connection for an unknown reasons.";
        }

        public string GetJDBCConnectionString()
        {
            string connectionString = $"jdbc:oracle:thin:@" + this.Servername;

            if (IsPortSelected)
            {
                connectionString += $":{PortOrInstance}";
            }

            if (!string.IsNullOrEmpty(Database))
            {
                connectionString += $":{Database}";
            }

            return connectionString;
        }

        /// <summary>
        /// Returns null when either opening or reading fails and a list, possibly empty, on
        /// success, so callers can tell the two apart.
        /// </summary>
        public async Task<List<string>> GetAllDatabasesAsync()
        {
            var retValue = new List<string>();
            await using var connection = this.Connect();
            try
            {
                await connection.OpenAsync();
            }
            catch (Exception ex)
            {
                Log.Error($"Error when opening connection to Oracle Server: {ex.Message}");
                return null;
            }

            // v$database describes the database the session is connected to, so this yields that
            // database's name.
            await using OracleCommand cmd = new OracleCommand(@"select name from v$database", connection);
            cmd.CommandTimeout = CommandTimeoutInSec;
            try
            {
                await using var dataReader = cmd.ExecuteReader();
                while (await dataReader.ReadAsync())
                {
                    var databaseName = dataReader[0].ToString();
                    if (!SystemDatabases.Contains(databaseName))
                    {
                        retValue.Add(databaseName);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error when retrieving all databases from an SQL Server: {ex.Message}");
                return null;
            }

            return retValue;
        }

        /// <summary>
        /// Asks the connector service for the query named "GetCompanies" for this source system,
        /// source type "ORACLE" and optional module, and returns its SQL text.
        /// </summary>
        public async Task<string> GetCompaniesQuery(ConnectionCredentials connectionCredentials, string sourceSystemId, string moduleID = null)
        {
            var request = new GetConnectorQuery
            {
                SourceSystemId = sourceSystemId,
                SourceTypeId = SourceType,
                ModuleId = moduleID,
                QueryName = "GetCompanies"
            };
            var connectorQuery = await _connectorService.GetConnectorQuery(connectionCredentials, request).ToData();
            return connectorQuery.QuerySQL;
        }

        /// <summary>
        /// The connection is opened before the query is fetched, so an unreachable server fails
        /// first. An open failure is logged and rethrown as RenlarelException, and a read failure
        /// is logged and rethrown unchanged. The finally block disposes the connection on every
        /// path, including the early return.
        /// </summary>
        public async Task<IReadOnlyCollection<Company>> GetAllCompaniesAsync(ConnectionCredentials connectionCredentials, string sourceSystemId, string moduleID = null)
        {
            List<Company> companyList = new();
            var connection = Connect();
            try
            {
                try
                {
                    await connection.OpenAsync();
                }
                catch (Exception ex)
                {
                    Log.Error("Error when opening a connection to an Oracle Server: " + ex.Message);
                    throw new RenlarelException("Error when opening a connection to an Oracle Server: " + ex.Message);
                }

                var query = await GetCompaniesQuery(connectionCredentials, sourceSystemId, moduleID);
                // A missing or empty query is not an error; the method returns an empty list.
                if (string.IsNullOrEmpty(query))
                {
                    return companyList;
                }

                await using var cmd = new OracleCommand(query, connection);
                cmd.CommandTimeout = CommandTimeoutInSec;
                try
                {
                    await using var dataReader = cmd.ExecuteReader();
                    while (await dataReader.ReadAsync())
                    {
                        // Text columns that are missing come back as null and get defaults here:
                        // empty strings, or "{}" for CustomValuesJSON. CompanyID and CompanyName
                        // keep null.
                        Company company = new()
                        {
                            CompanyID = this.GetStringValue(dataReader, "CompanyID"),
                            CompanyName = this.GetStringValue(dataReader, "CompanyName"),
                            FinancialYearBegin = TryParseIntOrDecimal(dataReader, "FinancialYearBegin"),
                            ChartsOfAccountsID = this.GetStringValue(dataReader, "ChartsOfAccountsID") ?? string.Empty,
                            AccountLength = TryParseIntOrDecimal(dataReader, "AccountLength"),
                            Currency = this.GetStringValue(dataReader, "Currency") ?? string.Empty,
                            CustomValuesJSON = this.GetStringValue(dataReader, "CustomValuesJSON") ?? "{}",
                            Description = this.GetStringValue(dataReader, "Description") ?? string.Empty
                        };

                        companyList.Add(company);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error when retrieving the companies from an Oracle Server: ");
                    throw;
                }

                return companyList;
            }
            finally
            {
                if (connection != null)
                {
                    await connection.DisposeAsync();
                }
            }
        }

        /// <summary>
        /// Columns reported as DECIMAL are read as OracleDecimal and converted with ToInt32. Any
        /// other type goes through its string form and int.TryParse, so "12" gives 12 while "abc"
        /// or a database null give null. A missing column makes GetOrdinal throw, and the catch
        /// also returns null.
        /// </summary>
        private int? TryParseIntOrDecimal(OracleDataReader reader, string columnName)
        {
            try
            {
                var dataType = reader.GetFieldType(reader.GetOrdinal(columnName))?.Name.ToUpper();
                if (dataType == "DECIMAL")
                {
                    OracleDecimal value = reader.GetOracleDecimal(reader.GetOrdinal(columnName));
                    return value.ToInt32();
                }
                return int.TryParse(reader.GetValue(reader.GetOrdinal(columnName))?.ToString(), out var retVal) ? retVal : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the column's string form, or null when the column is absent or reading throws. A
        /// database null becomes an empty string rather than null.
        /// </summary>
        private string GetStringValue(OracleDataReader reader, string columnName)
        {
            try
            {
                return reader.GetValue(reader.GetOrdinal(columnName))?.ToString();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Builds the parameter object for a JDBC consumer: the given key, source type, driver
        /// class, JDBC string, and raw username and password.
        /// </summary>
        public JObject GetJSONConnectionParam(string dataSourceID)
        {
            JObject jsonObj = new JObject(
                new JProperty("datasourcekey", dataSourceID),
                new JProperty("source_type", this.SourceType),
                new JProperty("jdbc_driver", JDBCDriver),
                new JProperty("con_string", this.GetJDBCConnectionString()),
                new JProperty("user", this.Username),
                new JProperty("password", this.Password));

            return jsonObj;
        }

        /// <summary>
        /// Uses only the string passed in, not this instance's settings, and returns the connection
        /// already open; the caller must dispose it.
        /// </summary>
        public async Task<DbConnection> CreateAndOpenDataSourceConnection(string sourceConnectionString)
        {
            var sourceConnection = new OracleConnection(sourceConnectionString);
            await sourceConnection.OpenAsync();
            return sourceConnection;
        }
    }
}
