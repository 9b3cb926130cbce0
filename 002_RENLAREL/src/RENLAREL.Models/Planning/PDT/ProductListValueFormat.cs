namespace RENLAREL.Models.Planning.PDT;

/// <summary>
/// The list values of a value series with their colors.
/// </summary>
public class ProductListValueFormat
{
    public string ValueSeriesID { get; set; }
    public IEnumerable<ProductListValueFormatValue> Values { get; set; }
}
