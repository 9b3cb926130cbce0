namespace RENLAREL.Models.Planning;

/// <summary>
/// Which layouts of a tab to read.
/// </summary>
public class GetTabLayoutsModel
{
    public PlanningContext Context { get; set; }
    public string TabID { get; set; }
    public bool ReturnAllLayouts { get; set; }
}
