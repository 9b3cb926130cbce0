/*
 * Maps dashboard operations onto cluster stored procedures through IClusterConnector and passes
 * the caller's connection credentials on every call. Reads go through system.spGET_Dashboards,
 * with or without a DashboardID filter. Creates, renames and layout updates all go through
 * system.spPOST_Dashboard and request the OutputID output. Copies and deletes use their own
 * procedures. CreateDashboard is UpdateDashboard called with the ID "*", so the two share one
 * write path, and DashboardStorage calls these methods to serve the DevExpress storage contract.
 */
using DevExpress.DashboardWeb;

using Microsoft.Extensions.Configuration;

using RENLAREL.Models;
using RENLAREL.Models.DatabaseSettings;
using RENLAREL.Models.Visualization.Dashboards;

namespace RENLAREL.Services.Dashboard;

using Dashboard = RENLAREL.Models.Visualization.Dashboards.Dashboard;

public class DashboardService : IDashboardService
{
    private readonly IClusterConnector _clusterConnector;

    public DashboardService(IClusterConnector clusterConnector)
    {
        _clusterConnector = clusterConnector;
    }

    public async Task<ExecuteSqlCommandResult> CopyDashboard(ConnectionCredentials connectionCredentials, CopyModel copyModel)
    {
        // Null source or target IDs are sent as empty strings, not as nulls.
        ExecuteSqlCommandResult result = await _clusterConnector
            .ExecuteAsync(connectionCredentials, "system.spCOPY_Dashboard",
                new
                {
                    SourceDashboardId = copyModel.SourceItemId ?? string.Empty,
                    TargetDashboardId = copyModel.TargetItemId ?? string.Empty
                }
            );
        return result;
    }

    public async Task<ExecuteSqlCommandResult> CreateDashboard(ConnectionCredentials connectionCredentials, string dashboardName, byte[] layoutDefinition)
    {
        // Passes "*" as the ID. DashboardStorage reads the OutputID value of this result as the
        // new dashboard's ID.
        ExecuteSqlCommandResult result = await UpdateDashboard(connectionCredentials, "*", dashboardName, layoutDefinition);

        return result;
    }

    public async IAsyncEnumerable<ExecuteSqlCommandResult> DeleteDashboards(
        ConnectionCredentials connectionCredentials,
        IEnumerable<Dashboard> dashboards)
    {
        // Deletes run one at a time, and each result is yielded as soon as its call finishes.
        // Nothing runs until the caller enumerates, and stopping early skips the remaining
        // dashboards.
        foreach (Dashboard dashboard in dashboards)
        {
            ExecuteSqlCommandResult entity = await _clusterConnector.ExecuteAsync(connectionCredentials, "system.spDELETE_Dashboard",
                new { DashboardID = dashboard.DashboardID }
            );
            yield return entity;
        }
    }

    public async Task<Dashboard> GetDashboardById(ConnectionCredentials connectionCredentials, string dashboardId)
    {
        // Returns null when the procedure yields no row for the ID.
        return (await _clusterConnector.GetCollection<Dashboard>(connectionCredentials, "system.spGET_Dashboards",
            new { DashboardID = dashboardId }
        )).Data.FirstOrDefault();
    }

    public async Task<IEnumerable<Dashboard>> GetDashboards(ConnectionCredentials connectionCredentials)
    {
        // Loads every dashboard, including its layout bytes, into a list.
        return (await _clusterConnector.GetCollection<Dashboard>(connectionCredentials, "system.spGET_Dashboards",
            new { })).Data.ToList();
    }
    
    public async Task<IEnumerable<DashboardInfo>> GetDashboardsInfo(ConnectionCredentials connectionCredentials)
    {
        IEnumerable<Dashboard> dashboards = await GetDashboards(connectionCredentials);
        // Only the ID and name are projected, and the projection is evaluated lazily over the list
        // that is already loaded.
        return dashboards.Select(dashboard => new DashboardInfo
        {
            ID = dashboard.DashboardID,
            Name = dashboard.DashboardName
        });
    }

    public async Task<ExecuteSqlCommandResult> RenameDashboard(ConnectionCredentials connectionCredentials, Dashboard dashboard)
    {
        // Sends only the ID and name, with no description or layout parameters.
        ExecuteSqlCommandResult result = await _clusterConnector.ExecuteAsync(connectionCredentials, "system.spPOST_Dashboard",
            new { DashboardID = dashboard.DashboardID, DashboardName = dashboard.DashboardName },
            new SqlCommandOutputParams[] { SqlCommandOutputParams.OutputID }
        );

        return result;
    }

    public async Task<ExecuteSqlCommandResult> UpdateDashboard(ConnectionCredentials connectionCredentials, string dashboardId, string dashboardName, byte[] layoutDefinition)
    {
        // The description is always sent as an empty string, whatever the dashboard held before.
        ExecuteSqlCommandResult result = await _clusterConnector.ExecuteAsync(connectionCredentials, "system.spPOST_Dashboard",
            new
            {
                DashboardID = dashboardId,
                DashboardName = dashboardName,
                DashboardDescription = "",
                LayoutDefinition = layoutDefinition,
            },
            new SqlCommandOutputParams[] { SqlCommandOutputParams.OutputID }
        );

        return result;
    }
}
