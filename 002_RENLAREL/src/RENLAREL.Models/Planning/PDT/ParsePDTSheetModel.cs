using RENLAREL.Models.Planning;

namespace RENLAREL.Models.Planning.PDT;

/// <summary>
/// A whole product data table sheet to turn into values.
/// </summary>
public class ParsePDTSheetModel
{
    public PlanningContext Context { get; set; }
    public List<ValueSeries> ValueSeries { get; set; } = new();
    public List<PDTCellComment> CellComments { get; set; } = new();
    public Sheet Sheet { get; set; }
    public bool IsHorizontal { get; set; }
}
