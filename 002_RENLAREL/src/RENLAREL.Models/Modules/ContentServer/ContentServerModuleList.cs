namespace RENLAREL.Models.Modules.ContentServer;

/// <summary>
/// The modules offered by the content server.
/// </summary>
public class ContentServerModuleList : List<ContentServerModuleMetadata>
{
}
