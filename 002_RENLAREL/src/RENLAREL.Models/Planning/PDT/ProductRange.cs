namespace RENLAREL.Models.Planning.PDT;

/// <summary>
/// A formatted or protected range of a product: value series numbers and dates.
/// </summary>
public class ProductRange
{
    public int FirstColNum { get; set; }
    public int LastColNum { get; set; }
    public int FirstDate { get; set; }
    public int LastDate { get; set; }
    public int ProtectedFlag { get; set; }
    public string FormatID { get; set; }
}
