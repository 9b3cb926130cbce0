namespace RENLAREL.Models.Modules.ContentServer;

/// <summary>
/// A module and its contents as exported or downloaded.
/// </summary>
public class ContentServerModule
{
    public string ModuleName { get; set; }
    public string ModuleType { get; set; }
    public string ModuleDescription { get; set; }
    public string DescriptionURL { get; set; }
    public int ModuleVersion { get; set; }
    public bool AdminRequired { get; set; }
    public List<ContentServerModuleContent> ModuleContent { get; set; } = new();
}
