namespace RENLAREL.Models.Planning;

/// <summary>
/// Parameters of sx_pf_POST_ProductProperty.
/// </summary>
public class PostProductPropertyModel : PostProductLinePropertyModel
{
    public string ProductID { get; set; }
}
