using RENLAREL.Models;
using RENLAREL.Models.Visualization.Reports;

namespace RENLAREL.Services.Reports
{
    /// <summary>
    /// Stores report layouts in the database (see <see cref="ReportService"/>).
    /// </summary>
    public interface IReportService
    {
        Task<ExecuteSqlCommandResult> CreateReport(ConnectionCredentials connectionCredentials, string reportName, byte[] layoutDefinition);

        Task<ReportModel> GetReportById(ConnectionCredentials connectionCredentials, string reportId);

        Task<List<ReportModel>> GetReports(ConnectionCredentials connectionCredentials);

        Task<ExecuteSqlCommandResult> UpdateReport(ConnectionCredentials connectionCredentials, string reportID, string reportName, byte[] layoutDefinition);
    }
}
