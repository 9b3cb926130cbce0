namespace RENLAREL.Models.Connectors.ContentServer;

/// <summary>
/// A connector and its queries as exported or downloaded.
/// </summary>
public class ContentServerConnector
{
    public string Manufacturer { get; set; }
    public string SourceSystemID { get; set; }
    public string SourceSystemType { get; set; }
    public string ModuleID { get; set; }
    public string ConnectorDescription { get; set; }
    public string ConnectorShortDescription { get; set; }
    public string ConnectorDescriptionURL { get; set; }
    public int ConnectorVersion { get; set; }
    public List<ContentServerConnectorQuery> ConnectorQueries { get; set; } = new();
}
