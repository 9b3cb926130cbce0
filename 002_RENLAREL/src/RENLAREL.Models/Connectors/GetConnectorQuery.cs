namespace RENLAREL.Models.Connectors;

/// <summary>
/// Identifies a connector query.
/// </summary>
public class GetConnectorQuery
{
    public string SourceSystemId { get; set; }
    public string SourceTypeId { get; set; }
    public string ModuleId { get; set; }
    public string QueryName { get; set; }
}
