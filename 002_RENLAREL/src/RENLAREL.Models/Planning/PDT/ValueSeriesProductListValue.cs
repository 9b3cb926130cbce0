namespace RENLAREL.Models.Planning.PDT;

/// <summary>
/// The list values a value series offers.
/// </summary>
public class ValueSeriesProductListValue
{
    public string ValueSeriesID { get; set; }
    public IEnumerable<object> Values { get; set; }
}
