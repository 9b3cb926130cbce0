namespace RENLAREL.Models.Planning.PDT;

/// <summary>
/// Changed cells of a product data table as posted by the client.
/// </summary>
public class PostPDTModel
{
    public string Statement { get; set; }
    public string CommentUser { get; set; }
    public List<PDTChangedCell> ChangedCells { get; set; } = new();
    public List<PDTCellComment> CellComments { get; set; } = new();
}
