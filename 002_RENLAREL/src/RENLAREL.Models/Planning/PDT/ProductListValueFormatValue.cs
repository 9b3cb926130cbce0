namespace RENLAREL.Models.Planning.PDT;

/// <summary>
/// A list value and its colors.
/// </summary>
public class ProductListValueFormatValue
{
    public object Value { get; set; }
    public string Color { get; set; }
    public string Background { get; set; }
}
