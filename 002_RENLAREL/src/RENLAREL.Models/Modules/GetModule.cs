namespace RENLAREL.Models.Modules;

/// <summary>
/// Identifies a module.
/// </summary>
public class GetModule
{
    public string ModuleID { get; set; }
}
