namespace RENLAREL.Models.Planning.PDT;

/// <summary>
/// A border of a cell.
/// </summary>
public class CellBorder
{
    public string Color { get; set; }
    public int Size { get; set; }
}
