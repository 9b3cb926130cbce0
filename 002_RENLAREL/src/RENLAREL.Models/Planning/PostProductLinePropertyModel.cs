namespace RENLAREL.Models.Planning;

/// <summary>
/// Parameters of sx_pf_POST_ProductLineProperty.
/// </summary>
public class PostProductLinePropertyModel : PostFactoryPropertyModel
{
    public string ProductLineID { get; set; }
}
