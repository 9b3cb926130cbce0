using RENLAREL.Models.Modules.ContentServer;

namespace RENLAREL.Models.Modules;

/// <summary>
/// A module package to import and whether to install it.
/// </summary>
public class ImportJsonModule
{
    public ContentServerModulePackage ModulePackage { get; set; }
    public ActivateModule ActivateModule { get; set; }
}
