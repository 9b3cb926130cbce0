namespace RENLAREL.Models.Modules;

/// <summary>
/// Copy of a module.
/// </summary>
public class CopyModule
{
    public string SourceModuleID { get; set; }
    public string TargetModuleID { get; set; }
}
