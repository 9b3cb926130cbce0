namespace RENLAREL.Models.Planning;

/// <summary>
/// A property of a planning object (cluster, factory, product line or product).
/// </summary>
public class PlanningObjectProperty
{
    public string PropertyID { get; set; }
    public string PropertyName { get; set; }
    public string CommentUser { get; set; }
    public string CommentDev { get; set; }
    public string Unit { get; set; }
    public string ValueText { get; set; }
    public string FormatID { get; set; }
    public long ValueInt { get; set; }
    public int Scale { get; set; }

    /// <summary>
    /// The property's level as <see cref="PlanningObjectPropertyLevels"/> value.
    /// </summary>
    public int IsROSystemProperty { get; set; }
}
