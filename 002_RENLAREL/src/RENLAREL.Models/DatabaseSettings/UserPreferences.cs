namespace RENLAREL.Models.DatabaseSettings;

/// <summary>
/// Settings of a cluster for all its users (system.pGET_Settings), grouped by area.
/// </summary>
public class UserPreferences
{
    public IntegrationPreferences IntegrationPreferences { get; set; } = new();
    public PlanningPreferences PlanningPreferences { get; set; } = new();
    public ODataOptions ODataOptions { get; set; } = new();
    public SidebarPreferences SidebarPreferences { get; set; } = new();
    public ClusterPreferences ClusterPreferences { get; set; } = new();
    public FactoryPreferences FactoryPreferences { get; set; } = new();
    public ProductLinePreferences ProductLinePreferences { get; set; } = new();
    public ProductPreferences ProductPreferences { get; set; } = new();
    public TabPreferences TabPreferences { get; set; } = new();
    public bool IdInBreadcrumbs { get; set; }
    public bool IdInTreeView { get; set; }
    public string ClusterThemeColor { get; set; }
    public string ClusterName { get; set; }
    public string ClusterDescription { get; set; }
    public string SidebarUrl { get; set; }
    public bool MaintenanceMode { get; set; }
    public string DBVersion { get; set; }
    public AppConfiguration.LogicServerSettings LogicServerSettings { get; set; }
}
