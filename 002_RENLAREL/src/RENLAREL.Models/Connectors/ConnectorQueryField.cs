namespace RENLAREL.Models.Connectors;

/// <summary>
/// A result field of a connector query (system.spGET_ConnectorQueryFields).
/// </summary>
public class ConnectorQueryField
{
    public string QueryName { get; set; }
    public string FieldName { get; set; }
    public string FieldType { get; set; }
}
