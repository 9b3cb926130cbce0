namespace RENLAREL.Models.Modules;

/// <summary>
/// Identifies a module content.
/// </summary>
public class GetModuleContent
{
    public string ModuleID { get; set; }
    public string ContentID { get; set; }
}
