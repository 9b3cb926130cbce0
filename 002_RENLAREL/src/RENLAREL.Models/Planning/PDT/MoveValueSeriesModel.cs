namespace RENLAREL.Models.Planning.PDT;

/// <summary>
/// Moves (renames) value series of a product.
/// </summary>
public class MoveValueSeriesModel
{
    public string FactoryID { get; set; }
    public string ProductLineID { get; set; }
    public string ProductID { get; set; }
    public List<MoveValueSeriesData> MoveValueSeriesData { get; set; } = new();
}
