namespace RENLAREL.Models.Planning;

/// <summary>
/// Copy of a tab to another planning object.
/// </summary>
public class CopyTabModel
{
    public string SourceFactoryID { get; set; }
    public string SourceProductLineID { get; set; }
    public string SourceProductID { get; set; }
    public string SourceTabID { get; set; }
    public string TargetFactoryID { get; set; }
    public string TargetProductLineID { get; set; }
    public string TargetProductID { get; set; }
    public string TargetTabID { get; set; }
    public string TargetTabName { get; set; }
    public int TargetOrderIndex { get; set; }
}
