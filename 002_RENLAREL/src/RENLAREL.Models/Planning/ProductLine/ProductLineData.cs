using RENLAREL.Models.Planning;

namespace RENLAREL.Models.Planning.ProductLine;

/// <summary>
/// A product line with its products and the formatted values of its lists.
/// </summary>
public class ProductLineData
{
    public ProductLine ProductLine { get; set; }
    public IReadOnlyCollection<Product> Products { get; set; }
    public IReadOnlyCollection<ListValueWithFormat> ListValuesWithFormat { get; set; }
}
