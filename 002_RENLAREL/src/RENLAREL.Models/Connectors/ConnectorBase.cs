namespace RENLAREL.Models.Connectors;

/// <summary>
/// Identifies a connector: source system, its type and the module it belongs to.
/// </summary>
public class ConnectorBase
{
    public string SourceSystemID { get; set; }
    public string SourceSystemType { get; set; }
    public string ModuleID { get; set; }
}
