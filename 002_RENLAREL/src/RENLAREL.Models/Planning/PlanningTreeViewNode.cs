using RENLAREL.Models.Visualization;

namespace RENLAREL.Models.Planning;

/// <summary>
/// A node of the planning tree view: the cluster, a factory, a product line or a product.
/// </summary>
public class PlanningTreeViewNode : KendoTreeViewNode<PlanningTreeViewNode>
{
    public string FactoryID { get; set; }
    public string ProductLineID { get; set; }
    public string NameShort { get; set; }
    public string Template { get; set; }
    public bool Selected { get; set; }
    public bool FileExists { get; set; }

    /// <summary>
    /// "Read" or "Write".
    /// </summary>
    public string Right { get; set; }
    public string Color { get; set; }
}
