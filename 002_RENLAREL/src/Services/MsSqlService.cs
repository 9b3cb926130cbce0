/*
 * Wraps SQL Server access for the rest of the service. Connections are built from connection
 * strings; when a string carries both RunAs and AppId keys, a managed-identity access token is
 * attached and those keys are stripped first. Scripts are split into GO batches, can have
 * variables substituted or comments removed, and query results are streamed as dictionaries or
 * turned into CREATE TABLE text. DeserializeConnectionString and GetConnectionString form a round
 * trip used wherever connection keys must be added or removed. Column metadata lookup, SMO Server
 * creation and error-severity checks complete the helpers.
 */
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Dynamic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Azure.Core;
using Azure.Identity;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.Common;
using RENLAREL.Exceptions;
using RENLAREL.Constants;
using RENLAREL.Models;
using RENLAREL.Models.Integration;
using Server = Microsoft.SqlServer.Management.Smo.Server;

namespace RENLAREL.Services
{
    public class MsSqlService : IMsSqlService
    {
        /// <summary>
        /// Token scope requested from DefaultAzureCredential when a managed-identity connection is
        /// built.
        /// </summary>
        private const string _scope = "https://database.windows.net/.default";
        /// <summary>
        /// Fed to a CancellationTokenSource in OpenConnection, so an open that takes longer than 30
        /// seconds is cancelled and reported as RenlarelException.
        /// </summary>
        private const int _timeoutForOpeningConnectionInMs = 30000;

        /// <summary>
        /// Returns an unopened connection. Without both RunAs and AppId the input string is used
        /// verbatim. Otherwise AppId selects the user-assigned managed identity, and the token goes
        /// on AccessToken. RunAs and AppId are then removed, because SqlConnection rejects
        /// connection-string keywords it does not know.
        /// </summary>
        public async Task<SqlConnection> CreateSqlConnectionAsync(string connectionString)
        {
            // The dictionary compares keys case-insensitively, so a string written with "appid="
            // is still found by the AppId indexer below.
            IDictionary<string, string> connectionProperties = DeserializeConnectionString(connectionString);
            var sqlConnection = new SqlConnection();
            if (!UseUserManagedIdentity(connectionProperties))
            {
                sqlConnection.ConnectionString = connectionString;
                return sqlConnection;
            }

            var defaultAzureCredentialOptions = new DefaultAzureCredentialOptions
            {
                ManagedIdentityClientId = connectionProperties["AppId"]
            };
            AccessToken ad = await new DefaultAzureCredential(defaultAzureCredentialOptions)
                .GetTokenAsync(new TokenRequestContext(new[] { _scope }));
            sqlConnection.AccessToken = ad.Token;
            connectionProperties.Remove("RunAs");
            connectionProperties.Remove("AppId");
            // The rebuilt string has keys and values trimmed and joined with ';', so its text can
            // differ from the input even when the values are the same.
            sqlConnection.ConnectionString = GetConnectionString(connectionProperties);
            
            return sqlConnection;
        }
        
        /// <summary>
        /// Blocking counterpart of CreateSqlConnectionAsync. The token fetch runs synchronously,
        /// and any change to key handling in one method must be made in the other too.
        /// </summary>
        public SqlConnection CreateSqlConnection(string connectionString)
        {
            IDictionary<string, string> connectionProperties = DeserializeConnectionString(connectionString);
            var sqlConnection = new SqlConnection();
            if (!UseUserManagedIdentity(connectionProperties))
            {
                sqlConnection.ConnectionString = connectionString;
                return sqlConnection;
            }

            var defaultAzureCredentialOptions = new DefaultAzureCredentialOptions
            {
                ManagedIdentityClientId = connectionProperties["AppId"]
            };
            AccessToken ad = new DefaultAzureCredential(defaultAzureCredentialOptions).GetToken(new TokenRequestContext(new[] { _scope }));
            sqlConnection.AccessToken = ad.Token;
            connectionProperties.Remove("RunAs");
            connectionProperties.Remove("AppId");
            sqlConnection.ConnectionString = GetConnectionString(connectionProperties);
            
            return sqlConnection;
        }
        
        /// <summary>
        /// Binds the command to the given connection without opening it; the timeout rule lives in
        /// ApplyRENLARELDatabaseOperationTimeout.
        /// </summary>
        public SqlCommand CreateRENLARELDatabaseSqlCommand(SqlConnection connection, string cmdText,
            int? commandTimeout = default)
        {
            var sqlCommand = new SqlCommand(cmdText, connection);
            
            // Setting the proper server operation Timeout.
            sqlCommand = ApplyRENLARELDatabaseOperationTimeout(sqlCommand, commandTimeout);

            return sqlCommand;
        }

        private static SqlCommand ApplyRENLARELDatabaseOperationTimeout(SqlCommand sqlCommand, int? commandTimeout)
        {
            // An explicit value wins, including 0, which SqlCommand treats as no time limit; null
            // falls back to the cluster-connector default.
            sqlCommand.CommandTimeout = commandTimeout ?? 
                                        Constants.ClusterConnector.CommandTimeoutInSeconds;
            return sqlCommand;
        }

        public IReadOnlyCollection<string> GetSqlCommands(string sqlScript)
        {
            if (string.IsNullOrWhiteSpace(sqlScript))
            {
                return Array.Empty<string>();
            }

            var sqlCommands = new List<string>();
            var currentCommand = new StringBuilder();
            string[] lines = sqlScript.Split(lineSeparators, StringSplitOptions.None);
            bool inString = false;
            // Remembers which quote opened the current literal, so a double quote inside a
            // single-quoted string does not end it.
            char stringChar = '\0';
            int multiLineCommentDepth = 0;

            foreach (string line in lines)
            {
                string trimmedLine = line.Trim();
                // GO only counts when no block comment or string is open. The trimmed line is
                // tested, so an indented GO still separates batches.
                if (multiLineCommentDepth == 0 && !inString && TryParseGoCommand(trimmedLine, out int repeatCount))
                {
                    if (currentCommand.Length > 0)
                    {
                        string commandText = currentCommand.ToString().Trim();
                        // repeatCount is 1 for a bare GO and n for "GO n", so the same batch text
                        // is added n times.
                        for (int i = 0; i < repeatCount; i++)
                        {
                            sqlCommands.Add(commandText);
                        }
                        // Only the text buffer is reset; string and comment state are already
                        // closed, because the GO test required that.
                        currentCommand.Clear();
                    }

                    continue;
                }

                // The raw line is kept whole, comments included; the scan below only updates state
                // that affects later lines.
                currentCommand.AppendLine(line);

                // Process characters in the line
                for (int i = 0; i < line.Length; i++)
                {
                    char c = line[i];

                    if (inString)
                    {
                        // A doubled quote such as 'it''s' closes the literal and immediately
                        // reopens it on the next character, so the state comes out right without a
                        // special case.
                        if (c == stringChar)
                        {
                            inString = false;
                        }
                        else if (c == '\\' && i + 1 < line.Length && line[i + 1] == stringChar)
                        {
                            // A backslash before the active quote character is treated as an
                            // escape: the quote is skipped and the literal stays open.
                            i++;
                        }
                    }
                    else
                    {
                        // Check for start of line comment
                        if (multiLineCommentDepth == 0 && c == '-' && i + 1 < line.Length && line[i + 1] == '-')
                        {
                            break;
                        }
                        // Check for start of string
                        else if (multiLineCommentDepth == 0 && (c == '\'' || c == '\"'))
                        {
                            inString = true;
                            stringChar = c;
                        }

                        // Check for start of multi-line comment
                        else if (c == '/' && i + 1 < line.Length && line[i + 1] == '*')
                        {
                            multiLineCommentDepth++;
                            i++;
                        }
                        // Check for end of multi-line comment
                        else if (c == '*' && i + 1 < line.Length && line[i + 1] == '/' && multiLineCommentDepth > 0)
                        {
                            multiLineCommentDepth--;
                            i++;
                        }
                    }
                }
            }

            // Add the last command if it exists
            if (currentCommand.Length > 0)
            {
                sqlCommands.Add(currentCommand.ToString().Trim());
            }

            return sqlCommands;
        }

        /// <summary>
        /// Gets column names and CLR types by running a query that returns no rows and letting
        /// SqlDataAdapter build the DataTable schema. The table name goes in as a parameter, and
        /// the dynamic SQL quotes each name part. Enumeration is lazy: the connection opens on the
        /// first MoveNextAsync and is disposed when enumeration ends.
        /// </summary>
        public async IAsyncEnumerable<SqlTableColumnInfo> GetTableColumnInfo(string connectionString, string tableName)
        {
            const string tableNameParamName = "@TableName";
            string sqlQueryToSelectEmptyTable = GetTableColumnDefinitionDynamicSQLQuery(tableNameParamName);
            
            await using SqlConnection connection = await CreateSqlConnectionAsync(connectionString);
            await using SqlCommand sqlCommand = new SqlCommand(sqlQueryToSelectEmptyTable, connection);
            sqlCommand.Parameters.AddWithValue(tableNameParamName, tableName);
            // If opening fails, OpenConnection has already disposed the connection and throws
            // RenlarelException. The adapter then finds the connection open and leaves it open for
            // the using block to release.
            await OpenConnection(connection);
            using var sqlDataAdapter = new SqlDataAdapter(sqlCommand);

            using DataTable dataTable = new DataTable();
            sqlDataAdapter.Fill(dataTable);

            DataColumnCollection columns = dataTable.Columns;
            for (int i = 0; i < columns?.Count; i++)
            {
                DataColumn? column = columns[i];
                yield return new SqlTableColumnInfo { Name = column?.ColumnName, DataType = column?.DataType };
            }
        }

        /// <summary>
        /// Returns true once the connection opens. Failures, including token acquisition errors,
        /// reach the caller as exceptions rather than a false result.
        /// </summary>
        public bool TestSqlConnection(string connectionString)
        {
            SqlConnection? connection = null;
            try
            {
                using (connection = CreateSqlConnection(connectionString))
                {
                    connection.Open();
                    
                    return true;                                        
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (connection != null && connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Runs each GO batch of the query in turn on one connection and reads it through
        /// RENLARELDataReader with the model's CustomColumns. It yields up to TopRows rows per
        /// batch as ExpandoObject dictionaries keyed by column name. Unnamed columns get positional
        /// names: in SELECT 1, 2 they become Column1 and Column2.
        /// </summary>
        public async IAsyncEnumerable<IDictionary<string, object?>> TestMSSQLSqlQuery(string sourceConnectionString, TestSqlQueryModel model)
        {
            await using SqlConnection connection = await CreateSqlConnectionAsync(sourceConnectionString);
            await connection.OpenAsync();

            var sqlCommands = GetSqlCommands(model.SqlQuery);
            foreach (string sqlCommand in sqlCommands)
            {
                var command = new SqlCommand(sqlCommand, connection);
                command.CommandTimeout = model.CommandTimeout;
                // The reader is disposed at the end of each iteration, before the next batch runs;
                // a connection without MARS can have only one open reader.
                await using SqlDataReader reader = await command.ExecuteReaderAsync();
                using var newReader = new RENLARELDataReader(reader, customColumns: model.CustomColumns);
                // The row limit applies to each batch separately: two batches with TopRows 10 can
                // yield up to 20 rows. With TopRows 0, batches still execute but no rows are
                // yielded.
                for (int i = 0; i < model.TopRows && newReader.Read(); i++)
                {
                    IDictionary<string, object?> @object = new ExpandoObject();
                    for (int j = 0; j < newReader.FieldCount; j++)
                    {
                        string? columnName = newReader.GetName(j); 
                        if(string.IsNullOrEmpty(columnName))
                        {
                            columnName = $"Column{j + 1}";
                        }
                        // ExpandoObject's Add throws on an existing key, so two result columns
                        // with the same name fail here.
                        @object.Add(columnName, newReader[j]);
                    }

                    yield return @object;
                }
            }
        }
        
        /// <summary>
        /// Builds DROP-then-CREATE text from one sample row, where each value's runtime type
        /// chooses the column type. An identity RowKey column is added first and becomes the
        /// clustered primary key. The passed dictionary is changed, since any RowKey entry is
        /// removed. Example: { Id: 5, Name: "a" } for dbo.T gives RowKey, [Id] [INT] NULL, [Name]
        /// [NVARCHAR](255) NULL and constraint pk_dbo_T.
        /// </summary>
        public string GenerateCreateTableStatement(IDictionary<string, object?> resultRecordSet, string targetTableName)
        {
            if (resultRecordSet == null || !resultRecordSet.Any())
            {
                throw new NullReferenceException("Record set to define the table must not be null or empty");
            }
            
            var createTableStatement = new StringBuilder();
            // Dots become underscores, so dbo.Sales gives the constraint name pk_dbo_Sales.
            string primaryKey = $"pk_{targetTableName.Replace(".", "_")}";
            createTableStatement.Append($"DROP TABLE IF EXISTS {targetTableName};\n");
            createTableStatement.Append($"CREATE TABLE {targetTableName}\n(");

            if (resultRecordSet.ContainsKey("RowKey"))
            {
                // Removed so that RowKey is not declared twice, since GeneratePermanentColumns
                // always adds it.
                resultRecordSet.Remove("RowKey");
            }
            createTableStatement.Append(GeneratePermanentColumns());
            foreach (KeyValuePair<string, object?> record in resultRecordSet)
            {
                // Each column line ends with a comma because the constraint clause always follows.
                createTableStatement.Append($"\n\t[{record.Key}] {MapDotNetTypeToDatabaseType(record.Value.GetType().ToString())} NULL,");
            }
            
            createTableStatement.Append($"\n\tCONSTRAINT [{primaryKey}] PRIMARY KEY CLUSTERED ([RowKey])\n);");
            
            return createTableStatement.ToString();
        }

        /// <summary>
        /// Bounds the open to 30 seconds. On any failure, not only a timeout, the connection is
        /// closed and disposed before RenlarelException wraps the cause, so callers must not reuse
        /// it afterwards.
        /// </summary>
        public async Task OpenConnection(SqlConnection connection)
        {
            try
            {
                var cancellationToken = new CancellationTokenSource(_timeoutForOpeningConnectionInMs);
                await connection.OpenAsync(cancellationToken.Token);
            }
            catch (Exception ex)
            {
                if (connection is not null)
                {
                    await connection.CloseAsync();
                    await connection.DisposeAsync();
                }
                throw new RenlarelException("Timeout for database connection exceeded.", ex);
            }
        }

        public string ApplyVariablesToSqlScript(string sqlScript, SqlScriptVariables variables)
        {
            foreach (KeyValuePair<string, string> variable in variables)
            {
                sqlScript = sqlScript.Replace(variable.Key, variable.Value);
            }
        
            return sqlScript;
        }

        public string RemoveCommentsFromSqlScript(string sqlScript)
        {
            string pattern = @"(?<=^ ([^'""] |['][^']*['] |[""][^""]*[""])*) (--.*$|/\*(.|\n)*?\*/)";
            return Regex.Replace(sqlScript, pattern, string.Empty, RegexOptions.Multiline | RegexOptions.IgnorePatternWhitespace);
        }
        
        /// <summary>
        /// Splits on ';' and then on the first '=' only, so values containing '=' survive intact. A
        /// segment without '=' maps its text to itself. Keys are case-insensitive, so "Server" and
        /// "server" together make ToDictionary throw.
        /// </summary>
        public IDictionary<string,string> DeserializeConnectionString(string connectionString)
                => connectionString.Split(';', StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Split('=', 2)).ToDictionary(x => x.First().Trim(), x => x.Last().Trim(),
                        StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Joins pairs as key=value separated by ';', without quoting or escaping, in the
        /// dictionary's enumeration order.
        /// </summary>
        public string GetConnectionString(IDictionary<string, string> keyValues)
            => string.Join(';', keyValues.Select(x => x.Key + "=" + x.Value));
        
        /// <summary>
        /// Wraps the connection in an SMO Server with the given statement timeout.
        /// GetServerConnection decides whether SMO reuses the connection or logs in separately as a
        /// SQL user.
        /// </summary>
        public Server GetServer(SqlConnection connection, DatabaseServerAuthorization authorization, string windowsServiceUser, int timeoutInSec)
        {
            ServerConnection connectionSettings = GetServerConnection(connection, authorization, windowsServiceUser);
            var db = new Server(connectionSettings);
            db.ConnectionContext.StatementTimeout = timeoutInSec;

            return db;
        }
        
        /// <summary>
        /// Starts from the server's configured string. When a registered database whose name
        /// matches the cluster name, ignoring case, has both a username and a password, those SQL
        /// credentials replace the existing authentication keys. Otherwise the configured string is
        /// returned unchanged.
        /// </summary>
        public string GetConnectionStringToDatabase(ConnectionCredentials connectionCredentials, Models.AppConfiguration.DatabaseServer databaseServer)
        {
            string connectionString = databaseServer?.ConnectionString;

            Models.AppConfiguration.DatabaseDefinition? database = Array.Find(databaseServer.RegisteredDatabases,
                db => db.Name.Equals(connectionCredentials.ClusterName, StringComparison.OrdinalIgnoreCase));

            string username = database?.Username;
            string password = database?.Password;
        
            if (!string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(password))
            {
                IDictionary<string, string> keyValues = DeserializeConnectionString(connectionString);
                // Removing first makes the Add calls below succeed, since Add throws on an
                // existing key; the dictionary's comparer makes the removal case-insensitive.
                keyValues.Remove("Integrated Security");
                keyValues.Remove("Initial Catalog");
                keyValues.Remove("User ID");
                keyValues.Remove("Password");
                keyValues.Remove("RunAs");
                keyValues.Remove("AppId");
                keyValues.Add("User ID", username);
                keyValues.Add("Password", password);
                
                connectionString = GetConnectionString(keyValues);
            }

            return connectionString;
        }
        
        /// <summary>
        /// True when both RunAs and AppId keys are present. The RunAs value is never inspected, so
        /// any value turns on managed identity.
        /// </summary>
        private static bool UseUserManagedIdentity(IDictionary<string, string> connectionString)
        {
            bool containsModeProperty = connectionString.Keys.Any(key => key.ToLower() == "runas");
            bool containsAppIdProperty = connectionString.Keys.Any(key => key.ToLower() == "appid");

            bool isModeSetToUSRLogin = containsAppIdProperty &&
                                       connectionString.TryGetValue("AppId", out string? appId);

            return containsModeProperty && isModeSetToUSRLogin;
        }

        /// <summary>
        /// Builds T-SQL that splits the parameter with PARSENAME, bracket-quotes each part with
        /// QUOTENAME and runs SELECT * ... WHERE 1 = 0. Example: "sales.dbo.Orders" becomes SELECT
        /// * FROM [sales].[dbo].[Orders] WHERE 1 = 0. A one-part name drops the missing prefixes,
        /// because ISNULL turns each NULL part into ''.
        /// </summary>
        private static string GetTableColumnDefinitionDynamicSQLQuery(string tableNameParamName)
            => "DECLARE @sqlSubsStr nvarchar(max) " +
               "\n SET @sqlSubsStr = N'SELECT * FROM ' + " +
               "ISNULL(QUOTENAME(PARSENAME(" + tableNameParamName + ", 3)) + '.', '') + " +
               "ISNULL(QUOTENAME(PARSENAME(" + tableNameParamName + ", 2)) + '.', '') + " +
               "QUOTENAME(PARSENAME(" + tableNameParamName + ", 1)) + ' WHERE 1 = 0' " +
               "\n EXECUTE sp_executesql @sqlSubsStr";

        /// <summary>
        /// RowKey is the identity column that the primary key constraint in
        /// GenerateCreateTableStatement refers to.
        /// </summary>
        private static string GeneratePermanentColumns()
            => "\n\t[RowKey] [INT] IDENTITY(1,1) NOT NULL,";
        /// <summary>
        /// Matches on the full type name. Only Int32 and DateTime have their own mapping; Int64,
        /// Decimal, Boolean and every other type become NVARCHAR(255).
        /// </summary>
        private static string MapDotNetTypeToDatabaseType(string dotnetType)
        {
            switch (dotnetType)
            {
                case "System.Int32":
                    return "[INT]";

                case "System.DateTime":
                    return "[DATETIME]";

                default:
                    return "[NVARCHAR](255)";
            }
        }
        
        /// <summary>
        /// Reuses the given SqlConnection when there is no authorization, when the authentication
        /// type is not SQL Server authentication, or when the username exactly matches the service
        /// user. Only a different SQL user gets a new ServerConnection that logs in with its own
        /// name and password on the same server and database. A blank username throws even where
        /// reuse would otherwise apply.
        /// </summary>
        private static ServerConnection GetServerConnection(SqlConnection sqlConnection,
            DatabaseServerAuthorization? databaseServerAuthorization, string? serviceUser = null)
        {
            if (databaseServerAuthorization is null)
            {
                return new ServerConnection(sqlConnection);
            }

            if (string.IsNullOrWhiteSpace(databaseServerAuthorization.Username))
            {
                throw new RenlarelException($"Username cannot be empty");
            }

            if (databaseServerAuthorization.AuthenticationType is not DatabaseServerAuthentication.SqlServerAuthentication)
            {
                return new ServerConnection(sqlConnection);
            }

            if (databaseServerAuthorization.Username == serviceUser)
            {
                return new ServerConnection(sqlConnection);
            }

            return new ServerConnection
            {
                // setting up authentication to server as SQL user
                ConnectAsUser = true,
                ConnectAsUserName = databaseServerAuthorization.Username,
                ConnectAsUserPassword = databaseServerAuthorization.Password,
                ServerInstance = sqlConnection.DataSource,
                DatabaseName = sqlConnection.Database
            };
        }

        #region Private helper methods

        /// <summary>
        /// Accepts "GO" or "GO n" with positive n, ignoring case. "GO 0", "GO x" or GO followed by
        /// a comment are not separators and stay in the batch text. repeatCount starts at 1, so a
        /// bare GO needs no extra handling.
        /// </summary>
        private static bool TryParseGoCommand(string line, out int repeatCount)
        {
            repeatCount = 1;
            if (line.Equals("GO", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2 &&
                parts[0].Equals("GO", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(parts[1], out int count) &&
                count > 0)
            {
                repeatCount = count;
                return true;
            }

            return false;
        }

        #endregion

        /// <summary>
        /// String.Split tries separators in array order, so a Windows "\r\n" is consumed as one
        /// separator before "\n" alone is tried.
        /// </summary>
        private static readonly string[] lineSeparators = { "\r\n", "\n" };

        // The numeric severity of an error (a number from 4 to 25) is called the class of the error.
        // Classes that are less than 4 are informational errors. The Microsoft SQL Server Database Engine displays any nonlogged errors.
        // Error classes 4 through 25 are considered fatal errors.
        // https://docs.microsoft.com/en-us/dotnet/api/microsoft.data.sqlclient.sqlerror.class?view=sqlclient-dotnet-core-3.1
        public bool IsSqlErrorClass(SqlError? sqlError)
        {
            // A null error leaves classifierValue null, so hasValue forces false even though
            // GetValueOrDefault below yields 0.
            var classifierValue = sqlError?.Class;
            bool hasValue = classifierValue.HasValue;

            byte value = classifierValue.GetValueOrDefault();

            // Holds 4 through 25 inclusive: severity 16 returns true, while 0 to 3 return false.
            var fatalValues = new List<byte>();
            for(var fatalValue = (byte)4; fatalValue <= 25; fatalValue++)
            {
                fatalValues.Add(fatalValue);
            }

            return hasValue && fatalValues.Contains(value);
        }
    }
}
