namespace RENLAREL.Models.Planning.PDT;

/// <summary>
/// A comment of a data cell.
/// </summary>
public class PDTCellComment
{
    public string Text { get; set; }
    public int Row { get; set; }
    public int Col { get; set; }
}
