namespace RENLAREL.Models.Planning.PDT;

/// <summary>
/// A row of a sheet.
/// </summary>
public class Row
{
    public List<Cell> Cells { get; set; } = new();
}
