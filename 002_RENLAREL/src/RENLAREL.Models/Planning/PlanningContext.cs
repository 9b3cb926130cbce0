namespace RENLAREL.Models.Planning;

/// <summary>
/// Which planning object a request is about: cluster, factory, product line and product.
/// </summary>
public class PlanningContext
{
    public string Server { get; set; }
    public string Cluster { get; set; }
    public string ClusterMode { get; set; }
    public string Factory { get; set; }
    public string ProductLine { get; set; }
    public string Product { get; set; }
}
