namespace RENLAREL.Models.Planning.PDT;

/// <summary>
/// A formatted or protected range of a product as stored ("ValueSeriesID:TimeID:ValueSeriesID:TimeID").
/// </summary>
public class ProductRangeRaw
{
    public string DFRange { get; set; }
    public string FormatID { get; set; }
    public int ProtectedFlag { get; set; }
}
