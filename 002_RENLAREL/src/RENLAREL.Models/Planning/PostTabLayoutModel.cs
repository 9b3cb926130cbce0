namespace RENLAREL.Models.Planning;

/// <summary>
/// A layout (or default layout) to store for a tab.
/// </summary>
public class PostTabLayoutModel
{
    public PlanningContext Context { get; set; }
    public string TabID { get; set; }
    public string DefaultLayoutJson { get; set; }
    public TabLayout TabLayout { get; set; }
}
