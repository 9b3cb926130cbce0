namespace RENLAREL.Models.Modules.ContentServer;

/// <summary>
/// A module package (content server download or module export file).
/// </summary>
public class ContentServerModulePackage
{
    public List<ContentServerModule> Module { get; set; } = new();
}
