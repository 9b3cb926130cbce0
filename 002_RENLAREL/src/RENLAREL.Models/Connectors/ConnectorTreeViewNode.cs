using RENLAREL.Models.Visualization;

namespace RENLAREL.Models.Connectors;

/// <summary>
/// A node of the connector tree view: a connector or one of its queries.
/// </summary>
public class ConnectorTreeViewNode : KendoTreeViewNode<ConnectorTreeViewNode>
{
    /// <summary>
    /// "connector" or "query".
    /// </summary>
    public string Type { get; set; }
    public string SourceSystemId { get; set; }
    public string SourceSystemType { get; set; }
    public string ModuleId { get; set; }
    public string QueryName { get; set; }
}
