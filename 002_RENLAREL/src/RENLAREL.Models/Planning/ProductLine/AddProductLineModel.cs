namespace RENLAREL.Models.Planning.ProductLine;

/// <summary>
/// A new product line, possibly copied from a source product line.
/// </summary>
public class AddProductLineModel
{
    public string SourceFactoryID { get; set; }
    public string SourceProductLineID { get; set; }
    public string TargetFactoryID { get; set; }
    public string TargetProductLineID { get; set; }
    public string TargetProductLineName { get; set; }

    /// <summary>
    /// Server and cluster the request runs against.
    /// </summary>
    public string CurrentServer { get; set; }
    public string CurrentCluster { get; set; }
}
