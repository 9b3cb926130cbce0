/*
 * Builds and runs SQL Server DDL for SAP integration tables and handles brace placeholders in
 * control query scripts. CreateIntegrationTable builds a CREATE TABLE script from the SAP source
 * columns that the extraction table selects. When the table already exists it prefixes a DROP,
 * then runs the batch on the cluster connection. GetFilterFieldsFromScript lists the distinct
 * names inside brace placeholders. ReplacePredefinedFieldPlaceholdersInsideControlQueryScript
 * fills in the predefined DataSourceID placeholder.
 */
using Microsoft.Data.SqlClient;
using RENLAREL.Models;
using RENLAREL.Models.Integration.Sap;
using RENLAREL.Models.Tables;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace RENLAREL.Services.Integration
{
    public class SapService : ISapService
    {
        private readonly ISqlService _sqlService;
        private readonly IClusterConnector _clusterConnector;

        /// <summary>
        /// Name of the NOT NULL column added to every integration table, and also the key of the
        /// {DataSourceID} placeholder replaced in control queries.
        /// </summary>
        private const string DataSourceIDColumnName = "DataSourceID";

        public SapService(ISqlService sqlService,
            IClusterConnector clusterConnector)
        {
            _sqlService = sqlService;
            _clusterConnector = clusterConnector;
        }

        public async Task CreateIntegrationTable(ConnectionCredentials connectionCredentials, string integrationTableName,
            SapExtractionTable sapExtractionTable, List<SapSourceColumnInfo> sapSourceColumnInfo)
        {
            using (SqlConnection connection = _sqlService.CreateSqlConnection(_clusterConnector.GetConnectionString(connectionCredentials)))
            {
                string script = GetCreateIntegrationTableScript(integrationTableName, sapExtractionTable, sapSourceColumnInfo);

                // The existence check runs through the connector before this connection opens.
                // Drop and create are sent as one batch, so an existing table is recreated with
                // the current columns and its rows are lost.
                if (_clusterConnector.TableExists(connectionCredentials, integrationTableName))
                {
                    script = $"DROP TABLE {integrationTableName} {Environment.NewLine} {script}";
                }

                using (SqlCommand command = new(script, connection))
                {
                    connection.Open();
                    await command.ExecuteNonQueryAsync();
                }
            }
        }

        public string GetCreateIntegrationTableScript(string integrationTableName,
            SapExtractionTable sapExtractionTable, List<SapSourceColumnInfo> sapSourceColumnInfo)
        {
            // Keeps only source columns whose name exactly and case-sensitively matches an
            // extraction field, in sapSourceColumnInfo order, joined by comma, newline and tab.
            // Aggregate has no seed, so it throws InvalidOperationException when no column
            // matches.
            string columns = sapSourceColumnInfo
                .Where(c => sapExtractionTable.Fields.Any(f => f.Name.Equals(c.Name)))
                .Select(r => r.Name + " " + GetSapIntegrationColumnType(r.Type, r.ColumnLength, r.DecimalPlaces) + " NULL")
                .Aggregate((aggLogMessages, nextLogMessage) => aggLogMessages + ",\n\t" + nextLogMessage);

            // Example: for table dbo.T with one column COL1 of type C and length 18, the script
            // defines RowKey bigint IDENTITY(1,1) NOT NULL, DataSourceID nvarchar(50) NOT NULL and
            // COL1 nvarchar(18) NULL.
            string script = $"CREATE TABLE {integrationTableName}\n" +
                "(\n" +
                "\tRowKey bigint IDENTITY(1,1) NOT NULL,\n" +
                $"\t{DataSourceIDColumnName} nvarchar(50) NOT NULL,\n" +
                $"\t{columns}\n" +
                ");";
            return script;
        }

        public List<string> GetFilterFieldsFromScript(string script)
        {
            var uniqueGroups = new List<string>();

            if (!string.IsNullOrEmpty(script))
            {
                // The lazy match makes "{A} and {B}" yield A and B instead of one span across
                // both. Empty "{}" matches are skipped, and repeated names are kept once, in
                // first-seen order.
                Regex placeholderRegex = new Regex(@"{(.*?)}");
                MatchCollection matches = placeholderRegex.Matches(script);

                foreach (Match match in matches)
                {
                    string key = match.Groups[1]?.Value;
                    if (!string.IsNullOrEmpty(key) && !uniqueGroups.Contains(key))
                    {
                        uniqueGroups.Add(key);
                    }
                }
            }

            return uniqueGroups;
        }

        public string ReplacePredefinedFieldPlaceholdersInsideControlQueryScript(string controlQuery, string dataSourceID)
        {
            // A null, empty or whitespace-only query returns an empty string instead of being
            // processed.
            if (string.IsNullOrWhiteSpace(controlQuery))
            {
                return string.Empty;
            }

            string resultScript = controlQuery;

            // Only DataSourceID is predefined; other placeholders stay in the text. Replacement is
            // case-sensitive. For example, "WHERE x = '{DataSourceID}'" with "42" becomes "WHERE x
            // = '42'". A null dataSourceID removes the placeholder.
            var preDefinedTablePlaceholders = new Dictionary<string, string>
            {
                { DataSourceIDColumnName, dataSourceID }
            };

            foreach (var kvp in preDefinedTablePlaceholders)
            {
                string placeholder = "{" + kvp.Key + "}";
                resultScript = resultScript.Replace(placeholder, kvp.Value);
            }

            return resultScript;
        }

        /// <summary>
        /// Maps a case-sensitive SAP type code to a SQL Server type: C, N, g and V become
        /// nvarchar(length); I, b, s, D and T become int; F and P become decimal(length,
        /// decimalPlaces). Any other code becomes nvarchar(50), and length is ignored for it.
        /// </summary>
        private string GetSapIntegrationColumnType(string columnType, int columnLength, int decimalPlaces)
        {
            string result = string.Empty;

            switch (columnType)
            {
                case "C":
                    result = $"nvarchar({columnLength})";
                    break;
                case "N":
                    result = $"nvarchar({columnLength})";
                    break;
                case "g":
                    result = $"nvarchar({columnLength})";
                    break;
                case "V":
                    result = $"nvarchar({columnLength})";
                    break;
                case "I":
                    result = $"int";
                    break;
                case "b":
                    result = $"int";
                    break;
                case "s":
                    result = $"int";
                    break;
                case "D":
                    result = $"int";
                    break;
                case "T":
                    result = $"int";
                    break;
                case "F":
                    result = $"decimal({columnLength},{decimalPlaces})";
                    break;
                case "P":
                    result = $"decimal({columnLength},{decimalPlaces})";
                    break;
                default:
                    result = $"nvarchar(50)";
                    break;
            }


            return result;
        }
    }
}
