namespace RENLAREL.Models.Planning.PDT;

/// <summary>
/// A value of a list used by a product (sx_pf_GET_AllProductListValues).
/// </summary>
public class ProductListValue
{
    public string ListID { get; set; }
    public string FormatID { get; set; }
    public string ValueText { get; set; }
    public double? ValueInt { get; set; }
}
