using RENLAREL.Models.Visualization;

namespace RENLAREL.Models.Modules;

/// <summary>
/// A node of the module tree view: a module or one of its contents.
/// </summary>
public class ModuleTreeViewNode : KendoTreeViewNode<ModuleTreeViewNode>
{
    public string Type { get; set; }
    public string ModuleID { get; set; }
    public string ContentID { get; set; }
    public int OrderIndex { get; set; }
    public int? IsInstalled { get; set; }
    public int? OldVersionIsInstalled { get; set; }
}
