using RENLAREL.Models.Planning;

namespace RENLAREL.Models.Planning.PDT;

/// <summary>
/// Changed cells of a product data table to turn into values.
/// </summary>
public class ParsePDTCellsModel
{
    public PlanningContext Context { get; set; }
    public Dictionary<string,ValueSeries> ValueSeries { get; set; } = new();
    public List<PDTChangedCell> ChangedCells { get; set; } = new();
    public List<PDTCellComment> CellComments { get; set; } = new();
}
