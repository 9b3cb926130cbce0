namespace RENLAREL.Models.Connectors.ContentServer;

/// <summary>
/// The connectors offered by the content server.
/// </summary>
public class ContentServerConnectorList : List<ContentServerConnectorMetadata>
{
}
