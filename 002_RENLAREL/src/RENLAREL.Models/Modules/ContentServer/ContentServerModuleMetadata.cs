namespace RENLAREL.Models.Modules.ContentServer;

/// <summary>
/// A module offered by the content server.
/// </summary>
public class ContentServerModuleMetadata
{
    public long ModuleVersionKey { get; set; }
    public string ModuleName { get; set; }
    public string ModuleType { get; set; }
    public string ModuleDescription { get; set; }
    public int ModuleVersion { get; set; }
}
