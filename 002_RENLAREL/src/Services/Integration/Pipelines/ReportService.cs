/*
 * Maps report operations onto system-schema stored procedures run through the cluster connector
 * with the caller's credentials. Creating, updating and renaming all call spPOST_Report. Create
 * sends "*" as the ReportID, while update and rename pass a real ID. Create, update and rename
 * also pass a one-element output-parameter array left at its default value. Lookup by name fetches
 * every report and filters in memory, while lookup by ID filters in the procedure.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using RENLAREL.Models;
using RENLAREL.Models.DatabaseSettings;
using RENLAREL.Models.Visualization.Reports;

namespace RENLAREL.Services.Reports
{
    public class ReportService : IReportService
    {
        private readonly IClusterConnector _clusterConnector;

        public ReportService(IClusterConnector clusterConnector)
        {
            _clusterConnector = clusterConnector;
        }

        public async Task<ExecuteSqlCommandResult> CreateReport(ConnectionCredentials connectionCredentials,
            string reportName, byte[] layoutDefinition)
        {            
            // Description is sent as an empty string, so any description is replaced by empty
            // text.
            return await _clusterConnector.ExecuteAsync(connectionCredentials, "system.spPOST_Report", new { ReportID = "*", ReportName = reportName, Description = "", LayoutDefinition = layoutDefinition }, new SqlCommandOutputParams[1]);
        }

        /// <summary>
        /// Deletes run one after another, and each result is yielded as soon as its call finishes.
        /// Nothing runs until the caller enumerates, and stopping early skips the remaining
        /// reports. An empty input yields no results.
        /// </summary>
        public async IAsyncEnumerable<ExecuteSqlCommandResult> DeleteReports(ConnectionCredentials connectionCredentials, IEnumerable<ReportModel> reports)
        {
            foreach (var report in reports)
            {
                yield return await _clusterConnector.ExecuteAsync(connectionCredentials, "system.spDELETE_Report", new { ReportID = report.ReportID });
            }
        }

        public async Task<ExecuteSqlCommandResult> CopyReport(ConnectionCredentials connectionCredentials, CopyModel copyModel)
        {
            // Null item IDs are sent as empty strings rather than as database nulls.
            return await _clusterConnector.ExecuteAsync(connectionCredentials, "system.spCOPY_Report", new { SourceItemId = copyModel.SourceItemId ?? string.Empty, TargetItemId = copyModel.TargetItemId ?? string.Empty });
        }

        public async Task<ExecuteSqlCommandResult> RenameReport(ConnectionCredentials connectionCredentials,
            ReportModel report)
        {
            // Only ReportID and ReportName are sent, so the procedure receives no Description or
            // LayoutDefinition values on a rename.
            return await _clusterConnector.ExecuteAsync(connectionCredentials, "system.spPOST_Report", new { report.ReportID, report.ReportName }, new SqlCommandOutputParams[1]);
        }

        public async Task<ReportModel> GetReportById(ConnectionCredentials connectionCredentials, string reportId)
        {
            // When no row matches, the result is null.
            return (await _clusterConnector.GetCollection<ReportModel>(connectionCredentials, "system.spGET_Reports",
                new { ReportID = reportId })).Data.FirstOrDefault();
        }

        public async Task<ReportModel?> GetReportByName(ConnectionCredentials connectionCredentials, string reportName)
        {
            var reports = await GetReports(connectionCredentials);
            // The comparison is exact and case-sensitive. With duplicate names, the first report
            // in procedure order wins, and null means no match.
            return reports.FirstOrDefault(report => report.ReportName == reportName);
        }

        public async Task<List<ReportModel>> GetReports(ConnectionCredentials connectionCredentials)
        {
            // The empty anonymous object supplies no parameters, so the procedure returns its
            // unfiltered list.
            return (await _clusterConnector.GetCollection<ReportModel>(connectionCredentials, "system.spGET_Reports",
                new { })).Data.ToList();
        }

        public async Task<ExecuteSqlCommandResult> UpdateReport(ConnectionCredentials connectionCredentials, string reportID, string reportName, byte[] layoutDefinition)
        {
            return await _clusterConnector.ExecuteAsync(connectionCredentials, "system.spPOST_Report", new { ReportID = reportID, ReportName = reportName, Description = "", LayoutDefinition = layoutDefinition }, new SqlCommandOutputParams[1]);
        }
    }
}
