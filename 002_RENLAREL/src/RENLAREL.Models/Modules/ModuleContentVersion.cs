namespace RENLAREL.Models.Modules;

/// <summary>
/// A version of a module content (system.spGET_ContentHistory).
/// </summary>
public class ModuleContentVersion
{
    public string ModuleID { get; set; }
    public string ContentID { get; set; }
    public string VersionComment { get; set; }
    public string ContentSQL { get; set; }
    public int Version { get; set; }
    public bool? IsInstalled { get; set; }
}
