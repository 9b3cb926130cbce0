/*
 * Defines the dashboard persistence contract that DashboardService implements and DashboardStorage
 * uses. Write operations return the stored procedure's command result. Reads return dashboard
 * records or DevExpress DashboardInfo summaries, and DeleteDashboards streams one result per
 * dashboard asynchronously.
 */
using DevExpress.DashboardWeb;

using RENLAREL.Models;
using RENLAREL.Models.DatabaseSettings;
using RENLAREL.Models.Visualization.Dashboards;

namespace RENLAREL.Services.Dashboard;

using Dashboard = RENLAREL.Models.Visualization.Dashboards.Dashboard;

public interface IDashboardService
{
    Task<ExecuteSqlCommandResult> CopyDashboard(ConnectionCredentials connectionCredentials, CopyModel copyModel);

    Task<ExecuteSqlCommandResult> CreateDashboard(ConnectionCredentials connectionCredentials, string dashboardName, byte[] layoutDefinition);

    IAsyncEnumerable<ExecuteSqlCommandResult> DeleteDashboards(
        ConnectionCredentials connectionCredentials,
        IEnumerable<Dashboard> dashboards);
    /// <summary>
    /// The shown implementation returns null when no dashboard matches the ID.
    /// </summary>
    Task<Dashboard> GetDashboardById(ConnectionCredentials connectionCredentials, string dashboardId);

    /// <summary>
    /// Returns full records, layouts included, whereas GetDashboardsInfo returns only IDs and
    /// names.
    /// </summary>
    Task<IEnumerable<Dashboard>> GetDashboards(ConnectionCredentials connectionCredentials);

    Task<IEnumerable<DashboardInfo>> GetDashboardsInfo(ConnectionCredentials connectionCredentials);

    Task<ExecuteSqlCommandResult> RenameDashboard(ConnectionCredentials connectionCredentials, Dashboard dashboard);

    Task<ExecuteSqlCommandResult> UpdateDashboard(ConnectionCredentials connectionCredentials, string dashboardId, string dashboardName, byte[] layoutDefinition);
}
