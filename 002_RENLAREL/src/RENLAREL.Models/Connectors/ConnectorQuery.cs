namespace RENLAREL.Models.Connectors;

/// <summary>
/// A query of a connector (system.spGET_ConnectorQuery).
/// </summary>
public class ConnectorQuery
{
    public string SourceSystemID { get; set; }
    public string SourceSystemType { get; set; }
    public string ModuleID { get; set; }
    public string QueryName { get; set; }
    public string QuerySQL { get; set; }
}
