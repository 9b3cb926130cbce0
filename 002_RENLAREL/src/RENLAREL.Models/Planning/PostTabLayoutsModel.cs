namespace RENLAREL.Models.Planning;

/// <summary>
/// Layouts to store for a tab.
/// </summary>
public class PostTabLayoutsModel
{
    public PlanningContext Context { get; set; }
    public string TabID { get; set; }
    public List<TabLayout> TabLayouts { get; set; } = new();
}
