/*
 * Dashboard record read from and written to the dashboard stored procedures, with the layout kept
 * as raw bytes.
 */
namespace RENLAREL.Models.Visualization.Dashboards;
public class Dashboard
{
    public int DashboardKey { get; set; }
    public string? DashboardID { get; set; }
    public string? DashboardName { get; set; }
    public string? DashboardDescription { get; set; }
    public byte[]? LayoutDefinition { get; set; }
}
