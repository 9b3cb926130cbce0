namespace RENLAREL.Models.Modules;

/// <summary>
/// Copy of a module content.
/// </summary>
public class CopyModuleContent
{
    public string SourceModuleID { get; set; }
    public string SourceContentID { get; set; }
    public string TargetModuleID { get; set; }
    public string TargetContentID { get; set; }
}
