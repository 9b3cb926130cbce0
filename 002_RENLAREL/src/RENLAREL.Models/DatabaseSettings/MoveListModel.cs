namespace RENLAREL.Models.DatabaseSettings;

/// <summary>
/// Rename (move) of a list.
/// </summary>
public class MoveListModel
{
    public string SourceListID { get; set; }
    public string TargetListID { get; set; }
}
