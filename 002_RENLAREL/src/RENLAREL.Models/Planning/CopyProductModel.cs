namespace RENLAREL.Models.Planning;

/// <summary>
/// Copy of a product.
/// </summary>
public class CopyProductModel
{
    public string SourceFactoryID { get; set; }
    public string SourceProductLineID { get; set; }
    public string SourceProductID { get; set; }
    public string TargetFactoryID { get; set; }
    public string TargetProductLineID { get; set; }
    public string TargetProductID { get; set; }
    public string TargetProductNameShort { get; set; }
}
