namespace RENLAREL.Models.Connectors.ContentServer;

/// <summary>
/// A connector package (content server download or connector export file).
/// </summary>
public class ContentServerConnectorPackage
{
    public List<ContentServerConnector> Connector { get; set; } = new();
}
