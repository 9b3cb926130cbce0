namespace RENLAREL.Models.Planning;

/// <summary>
/// Renames or reorders a tab.
/// </summary>
public class MoveTabModel
{
    public PlanningContext Context { get; set; }
    public string TabID { get; set; }
    public string NewTabID { get; set; }
    public int NewOrderIndex { get; set; }
}
