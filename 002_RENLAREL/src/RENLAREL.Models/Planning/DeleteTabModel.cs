namespace RENLAREL.Models.Planning;

/// <summary>
/// Identifies a tab to delete.
/// </summary>
public class DeleteTabModel
{
    public string Factory { get; set; }
    public string ProductLine { get; set; }
    public string Product { get; set; }
    public string TabID { get; set; }
}
