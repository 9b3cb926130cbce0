namespace RENLAREL.Models.Visualization.Dashboards;

/// <summary>
/// A dashboard's ID and name.
/// </summary>
public class DashboardInfo
{
    public string ID { get; set; }
    public string Name { get; set; }
}
