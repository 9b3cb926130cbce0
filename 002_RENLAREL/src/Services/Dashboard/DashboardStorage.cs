/*
 * Implements the DevExpress editable dashboard storage on top of IDashboardService and converts
 * between XDocument layouts and byte arrays. Each call rebuilds connection credentials from the
 * current request's server and cluster route values and user name, so it must run inside an HTTP
 * request routed with those values. The interface is synchronous, so each async service call is
 * waited on through Result.
 */
using System.Xml.Linq;

using DevExpress.DashboardWeb;

using RENLAREL.Models;
using RENLAREL.Models.Visualization.Dashboards;

namespace RENLAREL.Services.Dashboard;

using Dashboard = RENLAREL.Models.Visualization.Dashboards.Dashboard;

public class DashboardStorage : IEditableDashboardStorage
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IDashboardService _dashboardService;

    public DashboardStorage(IHttpContextAccessor httpContextAccessor, IDashboardService dashboardService)
    {
        _httpContextAccessor = httpContextAccessor;
        _dashboardService = dashboardService;
    }

    public string AddDashboard(XDocument dashboard, string dashboardName)
    {
        ConnectionCredentials connectionCredentials = GetConnectionCredentials();
        using MemoryStream stream = new MemoryStream();
        dashboard.Save(stream);
        // The layout is serialized to bytes before it is stored.
        byte[] layoutDefinition = stream.ToArray();
        ExecuteSqlCommandResult entity = _dashboardService.CreateDashboard(connectionCredentials, dashboardName, layoutDefinition).Result;

        // The new ID is the OutputID output value returned by the create call.
        return entity.Output[SqlCommandOutputParams.OutputID];
    }

    public IEnumerable<DashboardInfo> GetAvailableDashboardsInfo()
    {
        ConnectionCredentials connectionCredentials = GetConnectionCredentials();
        return _dashboardService.GetDashboardsInfo(connectionCredentials).Result;;
    }

    public XDocument LoadDashboard(string dashboardID)
    {
        ConnectionCredentials connectionCredentials = GetConnectionCredentials();
        Dashboard entity =  _dashboardService.GetDashboardById(connectionCredentials, dashboardID).Result;
        XDocument document = new();
        // A missing dashboard or a zero-length layout yields an empty XDocument.
        if (entity?.LayoutDefinition is not null && entity?.LayoutDefinition?.Length != 0)
        {
            using MemoryStream stream = new(entity?.LayoutDefinition);
            document = XDocument.Load(stream);
        }

        return document;
    }

    public void SaveDashboard(string dashboardID, XDocument dashboard)
    {
        ConnectionCredentials connectionCredentials = GetConnectionCredentials();
        IEnumerable<Dashboard> dashboards = _dashboardService.GetDashboards(connectionCredentials).Result;
        // The current name is looked up so it can be sent again with the new layout, and it is
        // null when the ID is not found.
        Dashboard? existing = dashboards.FirstOrDefault(x => x.DashboardID == dashboardID);
        using MemoryStream stream = new MemoryStream();
        dashboard.Save(stream);
        byte[] layoutDefinition = stream.ToArray();
        // The write result is waited on but discarded.
        _ = _dashboardService.UpdateDashboard(connectionCredentials, dashboardID, existing?.DashboardName, layoutDefinition).Result;
    }

    private ConnectionCredentials GetConnectionCredentials()
    {
        // Missing route values become empty strings, and the user name stays null when there is no
        // identity.
        return new ConnectionCredentials
        {
            ServerName = _httpContextAccessor.HttpContext?.Request?.RouteValues["server"] as string ?? string.Empty,
            ClusterName = _httpContextAccessor.HttpContext?.Request?.RouteValues["cluster"] as string ?? string.Empty,
            Username = _httpContextAccessor.HttpContext?.User?.Identity?.Name
        };
    }
}
