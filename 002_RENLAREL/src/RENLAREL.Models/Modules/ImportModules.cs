using RENLAREL.Models.Modules.ContentServer;

namespace RENLAREL.Models.Modules;

/// <summary>
/// Modules to download from the content server and import.
/// </summary>
public class ImportModules
{
    public List<ContentServerModuleMetadata> Modules { get; set; } = new();
    public ActivateModule ActivateOptions { get; set; }
}
