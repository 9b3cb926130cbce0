/*
 * Builds and runs SQL Server scripts for integration tables that hold extracted SAP fields, and
 * prepares control queries. CreateIntegrationTable builds a CREATE TABLE script from the
 * extraction table's fields and the source column info. If the table already exists it puts a DROP
 * TABLE in front, then runs both in one command. Each SAP type code is turned into a SQL column
 * type by GetSapIntegrationColumnType. Control queries get their {DataSourceID} placeholder
 * replaced before the connector runs them. GetFilterFieldsFromScript lists the distinct {name}
 * placeholders found in a script.
 */
using System.Data;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using RENLAREL.Extensions;
using RENLAREL.Models;
using RENLAREL.Models.Integration.Sap;

namespace RENLAREL.Services.Integration.DataSources
{
	public class SapService : ISapService
	{
		private readonly IMsSqlService _msSqlService;
		private readonly IClusterConnector _clusterConnector;
		/// <summary>
		/// Also serves as the placeholder name in control queries, so the table column and the
		/// placeholder are spelled the same.
		/// </summary>
		private const string DataSourceIDColumnName = "DataSourceID";

		public SapService(IMsSqlService msSqlService, IClusterConnector clusterConnector)
		{
			_msSqlService = msSqlService;
			_clusterConnector = clusterConnector;
		}

		public async Task CreateIntegrationTable(ConnectionCredentials connectionCredentials, string integrationTableName, SapExtractionTable sapExtractionTable, List<SapSourceColumnInfo> sapSourceColumnInfo)
		{
			// The connection is only opened later, inside the command block, after the full script
			// has been built.
			using var connection = await _msSqlService.CreateSqlConnectionAsync(_clusterConnector.GetConnectionString(connectionCredentials));

			var query = GetCreateIntegrationTableScript(integrationTableName, sapExtractionTable, sapSourceColumnInfo);

			//drop the existing table in case it exists
			var tableAlreadyExists = await _clusterConnector.TableExists(connectionCredentials, integrationTableName);
			if (tableAlreadyExists)
			{
				// The DROP and the CREATE run as a single batch, so an existing table with the
				// same name is replaced, not added to.
				query = $"DROP TABLE {integrationTableName} {Environment.NewLine} {query}";
			}

			//setup the command
			using (var command = new SqlCommand(query, connection))
			{
				//open the connection
				await connection.OpenAsync();

				//ready to go...
				await command.ExecuteNonQueryAsync();
			}
		}

		/// <summary>
		/// Only source columns whose name exactly matches an extraction field (case-sensitive) are
		/// kept, and every one is nullable. At least one must match, because Aggregate without a
		/// seed throws on an empty sequence. Example: column "Field1" of type "C" with length 10
		/// becomes "Field1 nvarchar(10) NULL".
		/// </summary>
		public string GetCreateIntegrationTableScript(string integrationTableName, SapExtractionTable sapExtractionTable, List<SapSourceColumnInfo> sapSourceColumnInfo)
		{
			//add the extracted fields
			var integrationTableColumns = sapSourceColumnInfo.Where(c => sapExtractionTable.Fields.Any(f => f.Name.Equals(c.Name)))
				.Select(r => r.Name + " " + GetSapIntegrationColumnType(r.Type, r.ColumnLength, r.DecimalPlaces) + " NULL")
				.Aggregate((aggLogMessages, nextLogMessage) => aggLogMessages + ",\n\t" + nextLogMessage);

			// Dots are replaced so the constraint name has no schema separator, e.g. "dbo.T" gives
			// "pk_dbo_T".
			var primaryKeyName = "pk_" + integrationTableName.Replace(".", "_");
			var query = $"CREATE TABLE {integrationTableName}\n" +
				"(\n" +
					$"\tRowKey bigint IDENTITY(1,1) NOT NULL,\n" +
					$"\t{DataSourceIDColumnName} nvarchar(50) NOT NULL,\n" +
					$"\t{integrationTableColumns},\n" +
					$"\tCONSTRAINT [{primaryKeyName}] PRIMARY KEY CLUSTERED ([RowKey])\n" +
				");";

			return query;
		}

		public List<string> GetFilterFieldsFromScript(string script)
		{
			var result = new List<string>();

			if (string.IsNullOrEmpty(script))
			{
				return result;
			}

			// The lazy match keeps "{A} or {B}" as the two names A and B rather than one span from
			// the first brace to the last.
			Regex regex = new Regex("{(.*?)}");

			// Find matches
			MatchCollection matches = regex.Matches(script);

			foreach (Match match in matches)
			{
				string result1 = match.Groups[1]?.Value;

				// Empty braces and repeated names are skipped, so the list keeps each name once,
				// in order of first appearance.
				if (!string.IsNullOrEmpty(result1) && !result.Contains(result1))
				{
					result.Add(result1);
				}
			}

			return result;
		}

		public async Task<IReadOnlyCollection<IDictionary<string, object>>> ExecuteControlQuery(ConnectionCredentials connectionCredentials, string controlQuery, string dataSourceID, CancellationToken cancellationToken = default, int? commandTimeout = default)
		{
			var controlQueryScript = ReplacePredefinedFieldPlaceholdersInsideControlQueryScript(controlQuery, dataSourceID);
			// A blank query gives an empty result without contacting the cluster.
			if (string.IsNullOrWhiteSpace(controlQueryScript)) return Array.Empty<IDictionary<string, object>>();
			return await _clusterConnector.ExecuteQueryAsync(connectionCredentials, controlQueryScript, cancellationToken, commandTimeout).ToData();
		}

		private static string ReplacePredefinedFieldPlaceholdersInsideControlQueryScript(string controlQuery, string dataSourceID)
		{
			if (string.IsNullOrWhiteSpace(controlQuery)) return string.Empty;
			var controlQueryScript = controlQuery;
			Dictionary<string, string> replacements = new Dictionary<string, string> { { DataSourceIDColumnName, dataSourceID } };

			foreach (var diplaceholder in replacements)
			{
				string placeholder = $"{{{diplaceholder.Key}}}";
				// The replacement is ordinal and case-sensitive. A null dataSourceID makes
				// String.Replace remove the placeholder.
				controlQueryScript = controlQueryScript.Replace(placeholder, diplaceholder.Value);
			}

			return controlQueryScript;
		}

		private static string GetSapIntegrationColumnType(string columnType, int columnLength, int decimalPlaces)
		{
			// Codes are matched case-sensitively, and any unknown code falls back to nvarchar(50).
			// Example: "P" with length 13 and 2 decimal places gives decimal(13,2).
			switch (columnType)
			{
				case "C":
					return $"nvarchar({columnLength})";

				case "N":
					return $"nvarchar({columnLength})";

				case "g":
					return $"nvarchar({columnLength})";

				case "V":
					return $"nvarchar({columnLength})";

				// Every code in this group maps to int whatever the length.
				case "I":
					return "int";

				case "b":
					return "int";

				case "s":
					return "int";

				case "D"://Date
					return "int";

				case "T"://Time
					return "int";

				case "F"://Floating Point
					return $"decimal({columnLength},{decimalPlaces})";

				case "P"://Packed
					return $"decimal({columnLength},{decimalPlaces})";

				default:
					return "nvarchar(50)";
			}
		}
	}
}
