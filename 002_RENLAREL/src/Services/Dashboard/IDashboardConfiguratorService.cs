using DevExpress.DashboardWeb;

namespace RENLAREL.Services.Dashboard
{
    /// <summary>
    /// Builds the dashboard configurator (storage, connections, parameters) for the current request.
    /// </summary>
    public interface IDashboardConfiguratorService
    {
        DashboardConfigurator RegisterDashboardConfigurator();
    }
}
