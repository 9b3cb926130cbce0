namespace RENLAREL.Models.Connectors.ContentServer;

/// <summary>
/// A query of an exported or downloaded connector.
/// </summary>
public class ContentServerConnectorQuery
{
    public string QueryName { get; set; }
    public string Query { get; set; }
}
