namespace RENLAREL.Models.Planning;

/// <summary>
/// Identifies a tab layout to delete.
/// </summary>
public class DeleteTabLayout
{
    public string Factory { get; set; }
    public string ProductLine { get; set; }
    public string TabID { get; set; }
    public string TabLayoutID { get; set; }
}
