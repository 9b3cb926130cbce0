/*
 * Declares SQL Server helpers built on SqlClient and SMO. It covers creating, opening and testing
 * connections and parsing connection strings into key-value pairs and rebuilding them. It also
 * prepares scripts by applying variables, removing comments and splitting them into commands.
 * Table column info and test query rows are read as async streams, and an SMO Server object can be
 * obtained for a connection.
 */
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.Smo;
using RENLAREL.Models;
using RENLAREL.Models.AppConfiguration;
using RENLAREL.Models.Integration;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RENLAREL.Services
{
	public interface IMsSqlService
	{
		SqlConnection CreateSqlConnection(string connectionString);
		Task<SqlConnection> CreateSqlConnectionAsync(string connectionString);
		bool TestSqlConnection(string connectionString);
		IAsyncEnumerable<IDictionary<string, object>> TestMSSQLSqlQuery(string sourceConnectionString, TestSqlQueryModel model);
		Task OpenConnection(SqlConnection connection);
		string ApplyVariablesToSqlScript(string sqlScript, SqlScriptVariables variables);
		string RemoveCommentsFromSqlScript(string sqlScript);
		IDictionary<string, string> DeserializeConnectionString(string connectionString);
		IAsyncEnumerable<SqlTableColumnInfo> GetTableColumnInfo(string connectionString, string tableName);
		/// <summary>
		/// Takes the same string-to-string dictionary shape that DeserializeConnectionString
		/// returns.
		/// </summary>
		string GetConnectionString(IDictionary<string, string> keyValues);
		string GenerateCreateTableStatement(IDictionary<string, object> resultRecordSet, string targetTableName);
		Server GetServer(SqlConnection connection, DatabaseServerAuthorization authorization, string? windowsServiceUser, int timeoutInSec);
		IReadOnlyCollection<string> GetSqlCommands(string sqlScript);
		bool IsSqlErrorClass(SqlError sqlError);
		/// <summary>
		/// commandTimeout is optional and defaults to null.
		/// </summary>
		SqlCommand CreateRENLARELDatabaseSqlCommand(SqlConnection connection, string cmdText, int? commandTimeout=null);
		string GetConnectionStringToDatabase(ConnectionCredentials connectionCredentials, DatabaseServer databaseServer);
	}
}
