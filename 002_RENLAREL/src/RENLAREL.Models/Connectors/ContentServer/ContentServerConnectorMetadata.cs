namespace RENLAREL.Models.Connectors.ContentServer;

/// <summary>
/// A connector offered by the content server.
/// </summary>
public class ContentServerConnectorMetadata
{
    public long ConnectorVersionKey { get; set; }
    public string SourceSystemID { get; set; }
    public string SourceSystemType { get; set; }
    public string ModuleID { get; set; }
    public string Manufacturer { get; set; }
    public string ConnectorShortDescription { get; set; }
    public int ConnectorVersion { get; set; }
}
