namespace RENLAREL.Models.Modules;

/// <summary>
/// A module content and the ID it had before.
/// </summary>
public class EditModuleContent
{
    public string SourceContentID { get; set; }
    public ModuleContent ModuleContent { get; set; }
}
