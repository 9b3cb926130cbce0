namespace RENLAREL.Models.Planning;

/// <summary>
/// Parameter JSON to store for a tab.
/// </summary>
public class PostTabJSONPropertyModel
{
    public PlanningContext Context { get; set; }
    public string TabID { get; set; }
    public string JsonString { get; set; }
}
