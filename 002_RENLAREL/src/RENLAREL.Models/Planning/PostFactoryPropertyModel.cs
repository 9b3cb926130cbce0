namespace RENLAREL.Models.Planning;

/// <summary>
/// Parameters of sx_pf_POST_FactoryProperty.
/// </summary>
public class PostFactoryPropertyModel : PostClusterPropertyModel
{
    public string FactoryID { get; set; }
}
