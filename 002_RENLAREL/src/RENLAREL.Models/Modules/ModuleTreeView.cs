namespace RENLAREL.Models.Modules;

/// <summary>
/// A row of the module tree: a module content (system.spGET_ModuleTree).
/// </summary>
public class ModuleTreeView
{
    public string ModuleID { get; set; }
    public string ModuleType { get; set; }
    public string ContentID { get; set; }
    public string ContentType { get; set; }
    public int OrderIndex { get; set; }
    public int? IsInstalled { get; set; }
    public int? OldVersionIsInstalled { get; set; }
}
