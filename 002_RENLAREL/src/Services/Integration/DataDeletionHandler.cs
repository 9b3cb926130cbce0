using RENLAREL.Models;
using RENLAREL.Models.Integration;
using RENLAREL.Models.Integration.Pipelines;

namespace RENLAREL.Services.Integration
{
	/// <summary>
	/// Deletes the previously loaded rows of the given companies from the integration tables of a module
	/// (integration.t&lt;Module&gt;_*, keyed by the DataSourceID and CompanyID columns) before a new load.
	/// </summary>
	public class DataDeletionHandler : IDataDeletionHandler
	{
		private readonly IClusterConnector _clusterConnector;

		public DataDeletionHandler(IClusterConnector clusterConnector)
		{
			_clusterConnector = clusterConnector;
		}

		public async Task<int> DeleteIntegrationData(DeleteIntegrationValuesModel model, ConnectionCredentials connectionCredentials,
			PipelineStep step, string executionID, CancellationToken ct)
		{
			var companyKeys = (model.CompanyKeys ?? string.Empty)
				.Split(';', StringSplitOptions.RemoveEmptyEntries)
				.Select(key => key.Split('|'))
				.Where(segments => segments.Length == 2)
				.ToList();

			if (companyKeys.Count == 0)
			{
				return StatusCodes.Status200OK;
			}

			// sysobjects and LEFT rather than INFORMATION_SCHEMA and LIKE '..[_]%': the same on SQL Server and its stand-in
			var prefix = $"t{model.Module}_";
			var tablesResult = await _clusterConnector.ExecuteQueryAsync(connectionCredentials,
				"SELECT name AS TABLE_NAME FROM sysobjects WHERE xtype = 'U' AND OBJECT_SCHEMA_NAME(id) = 'integration' " +
				$"AND LEFT(name, {prefix.Length}) = N'{Escape(prefix)}'", ct);

			var condition = string.Join(" OR ", companyKeys.Select(segments =>
				$"({CustomColumnKeys.DATASOURCEKEY} = N'{Escape(segments[0])}' AND {CustomColumnKeys.COMPANY} = N'{Escape(segments[1])}')"));

			foreach (var table in tablesResult.Data ?? Array.Empty<IDictionary<string, object>>())
			{
				ct.ThrowIfCancellationRequested();
				var tableName = table["TABLE_NAME"]?.ToString()?.Replace("]", "]]");
				var deleteResult = await _clusterConnector.ExecuteQueryAsync(connectionCredentials,
					$"DELETE FROM integration.[{tableName}] WHERE {condition}", ct);

				if (deleteResult.StatusCode >= 300)
				{
					return deleteResult.StatusCode;
				}
			}

			return StatusCodes.Status200OK;
		}

		private static string Escape(string value) => (value ?? string.Empty).Replace("'", "''");
	}
}
