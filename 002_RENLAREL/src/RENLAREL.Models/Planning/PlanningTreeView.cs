namespace RENLAREL.Models.Planning;

/// <summary>
/// A row of the planning tree: a product with its product line and factory and the user's rights (system.spGET_PlanningTreeView).
/// </summary>
public class PlanningTreeView
{
    public string FactoryID { get; set; }
    public string FactoryNameShort { get; set; }
    public string FactoryImageName { get; set; }
    public string FactoryRight { get; set; }
    public string ProductLineID { get; set; }
    public string ProductLineNameShort { get; set; }
    public string ProductLineImageName { get; set; }
    public string ProductLineRight { get; set; }
    public string ProductID { get; set; }
    public string ProductNameShort { get; set; }
    public string ProductImageName { get; set; }
    public string ProductRight { get; set; }
    public string ProductTemplate { get; set; }
    public int FileExists { get; set; }
}
