namespace RENLAREL.Models.Planning;

/// <summary>
/// Parameters of sx_pf_POST_ClusterProperty.
/// </summary>
public class PostClusterPropertyModel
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
    public int IsROSystemProperty { get; set; }
}
