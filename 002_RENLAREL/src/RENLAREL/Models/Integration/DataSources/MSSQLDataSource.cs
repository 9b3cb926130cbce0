/*
 * Describes a SQL Server source by its connection settings and turns them into an ADO.NET
 * connection string, or into a JDBC URL plus a JSON parameter object. Connect builds the string
 * and has the injected SQL service create a connection. TestConnection, GetAllDatabasesAsync and
 * GetAllCompaniesAsync each open that connection themselves and dispose it. Company rows come from
 * query text fetched through the connector service, and each column is read by lenient helpers
 * that turn missing or unparsable values into null. The methods report failure differently:
 * TestConnection returns a message string, GetAllDatabasesAsync returns null, and
 * GetAllCompaniesAsync throws.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RENLAREL.Extensions;
using Microsoft.Data.SqlClient;
using RENLAREL.Models.Connectors;
using RENLAREL.Models.Integration.Companies;
using RENLAREL.Services;
using RENLAREL.Services.DatabaseSettings;
using RENLAREL.Exceptions;


namespace RENLAREL.Models.Integration.DataSources
{
    public class MSSQLDataSource : IDatabaseDataSource
    {
        [JsonIgnore]
        private readonly IMsSqlService _msSqlService;

        [JsonIgnore]
        private readonly IConnectorService _connectorService;

        public string DataSourceID { get; set; }

        public string DataSourceName { get; set; }

        public string Servername { get; set; }

        /// <summary>
        /// Decides whether PortOrInstance is read as a TCP port or as an instance name, both in
        /// GetConnectionString and in GetJDBCConnectionString.
        /// </summary>
        public bool IsPortSelected { get; set; }

        // holds Port Number or Instance Name depending on which radio button is selected
        public string PortOrInstance { get; set; }

        public bool IsWindowsAuth { get; set; }

        public bool IsDatabaseNameProvided { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public string Database { get; set; }

        public bool TrustServerCertificate { get; set; }

        /// <summary>
        /// When it is not blank, it replaces every other field in GetConnectionString.
        /// GetJDBCConnectionString never reads it.
        /// </summary>
        public string? CustomConnectionString { get; set; }

        /// <summary>
        /// Virtual so that a subclass can report a different type. The value is sent as
        /// SourceTypeId when fetching queries and as source_type in the JSON parameters.
        /// </summary>
        public virtual string SourceType { get; } = "MSSQL";

        /// <summary>
        /// Copied to every SqlCommand. It stays 0 under the protected constructor, and SqlCommand
        /// treats 0 as no time limit.
        /// </summary>
        [JsonIgnore]
        public int CommandTimeoutInSec { get; set; }

        [JsonIgnore]
        public const string JDBCDriver = "com.microsoft.sqlserver.jdbc.SQLServerDriver";

        /// <summary>
        /// Names left out of GetAllDatabasesAsync results. List.Contains compares them
        /// case-sensitively.
        /// </summary>
        [JsonIgnore]
        private readonly List<string> SystemDatabases = new List<string> { "master", "model", "msdb", "tempdb" };

        // Used ONLY for RENLARELDefaultDataSource
        protected MSSQLDataSource()
        {
        }

        /// <summary>
        /// The services and timeout are set only here. The protected constructor leaves both
        /// services null.
        /// </summary>
        public MSSQLDataSource(IMsSqlService msSqlService, IConnectorService connectorService, int commandTimeoutInSec)
        {
            _msSqlService = msSqlService;
            _connectorService = connectorService;
            CommandTimeoutInSec = commandTimeoutInSec;
        }

        public string GetConnectionString()
        {
            // An empty or whitespace-only custom string falls through to building the string from
            // the fields.
            if (!string.IsNullOrWhiteSpace(CustomConnectionString))
            {
                return CustomConnectionString;
            }
            else
            {
                string passwordString = "";
                string instancePortString;
                string databaseNameString;
                string integratedSecurityString;
                string trustCertificateString = "";

                string serverNameString = "Data Source=" + Servername;

                if (IsPortSelected)
                {
                    instancePortString = "," + PortOrInstance + ";";
                }
                else if (PortOrInstance.Equals("MSSQLSERVER"))
                {
                    instancePortString = ";";
                }
                else
                {
                    // Path.DirectorySeparatorChar is a backslash on Windows and a forward slash on
                    // other platforms.
                    instancePortString = Path.DirectorySeparatorChar + PortOrInstance + ";";
                }

                databaseNameString = "";
                if (!string.IsNullOrEmpty(Database))
                {
                    databaseNameString = "Initial Catalog = " + Database + ";";
                }

                if (IsWindowsAuth)
                {
                    integratedSecurityString = "Integrated Security=true;";
                }
                else
                {
                    //user is using SQL Auth, and we add the username and password to the connection string
                    integratedSecurityString = "User ID=" + Username + ";" + "Password=" + Password + ";";
                }

                if (TrustServerCertificate)
                    trustCertificateString = "TrustServerCertificate=True;";

                // Example: Servername "db01", port "1433", database "Sales", SQL auth u/p gives
                // "Data Source=db01,1433;Initial Catalog = Sales;User ID=u;Password=p;".
                return serverNameString +
                       instancePortString +
                       databaseNameString +
                       integratedSecurityString +
                       trustCertificateString;
            }
        }

        private SqlConnection Connect()
        {
            string connectionString = GetConnectionString();
            Log.Warning("===== MSSQL connection string before trying to open the connection: '" + connectionString.ObfuscateConnectionStringPassword() + "' =====");
            // Returned unopened. Each caller opens it and owns its disposal.
            SqlConnection connection = _msSqlService.CreateSqlConnection(connectionString);
            return connection;
        }

        /// <summary>
        /// Returns null on success, otherwise a message for display. Exceptions from Open are
        /// caught and turned into text rather than rethrown.
        /// </summary>
        public string TestConnection()
        {
            using var connection = Connect();

            try
            {
                connection.Open();
            }
            // one of the common situations to raise a SqlException is if the instance name is misspelled.
            catch (SqlException ex)
            {
                Log.Error("An SQL Exception occurred while testing connection to MS SQL Server: " + ex.Message);
                // ex.Number is the SQL Server error number. Numbers not listed fall back to the
                // driver's own message.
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
            catch (Exception e)
            {
                Log.Error(e, "An Exception occured while testing the connection to the MS SQL Server: ");
                return e.Message;
            }

            if (connection.State != System.Data.ConnectionState.Open)
                return "Couldn't open the connection for an unknown reasons.";
            return null;
        }

        public string GetJDBCConnectionString()
        {
            var sb = new StringBuilder();
            sb.Append($"jdbc:sqlserver://{Servername}");

            if (IsPortSelected)
            {
                sb.Append($":{PortOrInstance};SelectMethod=direct;");
            }
            else
            {
                sb.Append($"{Path.DirectorySeparatorChar}{PortOrInstance};SelectMethod=direct;");
            }

            if (!string.IsNullOrEmpty(Database))
            {
                sb.Append($"DatabaseName={Database};");
            }

            // SQL-auth credentials never go into this URL. GetJSONConnectionParam sends them as
            // separate user and password properties.
            if (IsWindowsAuth)
            {
                sb.Append("integratedSecurity=true;");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns null when opening or querying fails, and an empty list when only system
        /// databases exist.
        /// </summary>
        public async Task<List<string>> GetAllDatabasesAsync()
        {
            var databaseNames = new List<string>();

            await using (SqlConnection connection = Connect())
            {
                try
                {
                    await connection.OpenAsync();
                }
                catch (Exception e)
                {
                    Log.Error("Error when opening connection to MS SQL Server: " + e.Message);
                    return null;
                }

                await using (var cmd = new SqlCommand("SELECT name from sys.databases", connection))
                {
                    cmd.CommandTimeout = CommandTimeoutInSec;
                    try
                    {
                        await using (SqlDataReader dataReader = await cmd.ExecuteReaderAsync())
                        {
                            while (await dataReader.ReadAsync())
                            {
                                // Column 0 is the single name column that the query selects.
                                string dbName = dataReader[0].ToString();
                                if (!SystemDatabases.Contains(dbName))
                                {
                                    databaseNames.Add(dbName);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error("Error when retrieving all databases from an SQL Server: " + e.Message);
                        return null;
                    }
                    return databaseNames;
                }
            }
        }

        /// <summary>
        /// The query is looked up by source system, this source's type, an optional module and the
        /// fixed name "GetCompanies". Only its QuerySQL text is returned.
        /// </summary>
        public async Task<string?> GetCompaniesQuery(ConnectionCredentials connectionCredentials, string sourceSystemId, string? moduleID = null)
        {
            var getConnectorQueryRequest = new GetConnectorQuery
            {
                SourceSystemId = sourceSystemId,
                SourceTypeId = SourceType,
                ModuleId = moduleID,
                QueryName = "GetCompanies"
            };
            var result = await _connectorService.GetConnectorQuery(connectionCredentials, getConnectorQueryRequest).ToData<ConnectorQuery>();
            var companiesQuery = result.QuerySQL;
            return companiesQuery;
        }

        public async Task<IReadOnlyCollection<Company>> GetAllCompaniesAsync(ConnectionCredentials connectionCredentials, string sourceSystemId, string? moduleID = null)
        {
            var companyList = new List<Company>();

            // The connection is opened before the query text is fetched. An open failure is
            // wrapped in RenlarelException, while reader failures are logged and rethrown
            // unchanged.
            await using SqlConnection connection = Connect();
            try
            {
                await connection.OpenAsync();
            }
            catch (Exception e)
            {
                Log.Error($"Error when opening a connection to an MS SQL Server: {e.Message}");
                throw new RenlarelException($"Error when opening a connection to an MS SQL Server: {e.Message}");
            }

            string companiesQuery = await GetCompaniesQuery(connectionCredentials, sourceSystemId, moduleID);

            // A missing or empty query means no companies, not an error.
            if (string.IsNullOrEmpty(companiesQuery))
            {
                return companyList;
            }

            await using SqlCommand cmd = new SqlCommand(companiesQuery, connection);
            cmd.CommandTimeout = CommandTimeoutInSec;
            try
            {
                await using SqlDataReader dataReader = await cmd.ExecuteReaderAsync();
                while (await dataReader.ReadAsync())
                {
                    // CompanyID and CompanyName may stay null. The other text columns get
                    // fallbacks: empty strings, or "{}" for CustomValuesJSON.
                    var company = new Company()
                    {
                        CompanyID = GetStringValue(dataReader, "CompanyID"),
                        CompanyName = GetStringValue(dataReader, "CompanyName"),
                        FinancialYearBegin = TryParseInt(dataReader, "FinancialYearBegin"),
                        ChartsOfAccountsID = GetStringValue(dataReader, "ChartsOfAccountsID") ?? string.Empty,
                        AccountLength = TryParseInt(dataReader, "AccountLength"),
                        Currency = GetStringValue(dataReader, "Currency") ?? string.Empty,
                        CustomValuesJSON = GetStringValue(dataReader, "CustomValuesJSON") ?? "{}",
                        Description = GetStringValue(dataReader, "Description") ?? string.Empty
                    };
                    companyList.Add(company);
                }
            }
            catch (Exception e)
            {
                Log.Error(e, $"Error when retrieving the companies from an MS SQL Server: ");
                throw;
            }

            return companyList;
        }
        
        /// <summary>
        /// Returns null when the column is absent (GetOrdinal throws), when the value is DBNull
        /// (whose text is empty), or when the text is not an integer. A cell "7" yields 7.
        /// </summary>
        private int? TryParseInt(SqlDataReader reader, string columnName)
        {
            try
            {
                if (!int.TryParse(reader.GetValue(reader.GetOrdinal(columnName)).ToString(), out int value))
                {
                    return null;
                }

                return value;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// An absent column yields null. A DBNull value yields an empty string, not null.
        /// </summary>
        private string GetStringValue(SqlDataReader reader, string columnName)
        {
            try
            {
                return reader.GetValue(reader.GetOrdinal(columnName)).ToString();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Builds the JSON parameter object for this source. The properties appear in the order
        /// they are added, with the JDBC URL from GetJDBCConnectionString.
        /// </summary>
        public JObject GetJSONConnectionParam(string dataSourceID)
        {
            //Using JObject and JProperty because this give the control over the serialized JSON like
            //What property to add to the Connection JSON
            //and in which order should the properties be added.
            var connectionObject = new JObject(
                new JProperty("datasourcekey", dataSourceID),
                new JProperty("source_type", SourceType),
                new JProperty("jdbc_driver", JDBCDriver),
                new JProperty("con_string", GetJDBCConnectionString()),
                new JProperty("user", Username),
                new JProperty("password", Password)
            );

            return connectionObject;
        }


        /// <summary>
        /// Opens the connection before returning it. The caller must dispose it.
        /// </summary>
        public async Task<DbConnection> CreateAndOpenDataSourceConnection(string? sourceConnectionString)
        {
            // A null argument falls back to this source's own connection string.
            sourceConnectionString ??= GetConnectionString();
            var sourceConnection = await _msSqlService.CreateSqlConnectionAsync(sourceConnectionString);
            await _msSqlService.OpenConnection(sourceConnection);
            return sourceConnection;
        }
    }
}
