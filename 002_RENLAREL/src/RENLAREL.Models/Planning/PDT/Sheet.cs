namespace RENLAREL.Models.Planning.PDT;

/// <summary>
/// A sheet of a spreadsheet: rows of cells, column widths and frozen panes.
/// </summary>
public class Sheet
{
    public int FrozenRows { get; set; }
    public int FrozenColumns { get; set; }
    public List<Row> Rows { get; set; } = new();
    public List<Column> Columns { get; set; } = new();
}
