namespace RENLAREL.Models.Planning.ProductLine;

/// <summary>
/// Move of a product line to another factory.
/// </summary>
public class MoveProductLineModel
{
    public string SourceFactoryID { get; set; }
    public string SourceProductLineID { get; set; }
    public string TargetFactoryID { get; set; }
    public string TargetProductLineID { get; set; }
    public string TargetProductLineName { get; set; }
}
