/*
 * Declares helpers for an integration table described by an extraction-table model and its
 * source-column info. They generate its create script, create the table in a database, pull filter
 * fields out of a script, and run a control query that returns rows as dictionaries.
 */
using RENLAREL.Models;
using RENLAREL.Models.Integration.Sap;
using System.Collections.Generic;

namespace RENLAREL.Services.Integration.DataSources
{
    public interface ISapService
    {
        Task CreateIntegrationTable(ConnectionCredentials connectionCredentials, string integrationTableName, SapExtractionTable sapExtractionTable, List<SapSourceColumnInfo> sapSourceColumnInfo);

        string GetCreateIntegrationTableScript(string integrationTableName, SapExtractionTable sapExtractionTable, List<SapSourceColumnInfo> sapSourceColumnInfo);

        List<string> GetFilterFieldsFromScript(string script);

        /// <summary>
        /// Cancellation token and command timeout are both optional, and the timeout defaults to
        /// null.
        /// </summary>
        Task<IReadOnlyCollection<IDictionary<string, object>>> ExecuteControlQuery(ConnectionCredentials connectionCredentials, string controlQuery, string dataSourceID, CancellationToken cancellationToken = default, int? commandTimeout = default);
    }
}
