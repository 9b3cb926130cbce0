namespace RENLAREL.Models.Connectors;

/// <summary>
/// A row of the connector tree: a query of a connector (system.spGET_ConnectorTree).
/// </summary>
public class ConnectorTreeView
{
    public string SourceSystemID { get; set; }
    public string SourceSystemType { get; set; }
    public string ModuleID { get; set; }
    public string QueryName { get; set; }
    public int ConnectorVersion { get; set; }
}
