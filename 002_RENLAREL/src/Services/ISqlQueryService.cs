/*
 * Declares running a non-query operation with an explicit command timeout and test-running a query
 * against a database data source. It also declares generating a create-table statement for a
 * target source type from one result record.
 */
using RENLAREL.Models;
using RENLAREL.Models.Integration.DataSources;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RENLAREL.Services
{
	public interface ISqlQueryService
	{
		Task ExecuteNonQueryAsync(ConnectionCredentials connectionCredentials, string connectionString, string operation, string sourceType, int commandTimeout);
		Task<IReadOnlyCollection<IDictionary<string, object>>> TestSqlQuery(IDatabaseDataSource databaseDataSource, TestSqlQueryModel model);
		string GenerateCreateTableStatement(IDictionary<string, object> resultRecordSet, string targetTableName, string targetSourceType);
	}
}
