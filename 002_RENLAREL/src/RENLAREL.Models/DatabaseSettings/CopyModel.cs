namespace RENLAREL.Models.DatabaseSettings;

/// <summary>
/// Copy of an item (user, list, format, report, dashboard) under a new ID.
/// </summary>
public class CopyModel
{
    public string SourceItemId { get; set; }
    public string TargetItemId { get; set; }
}
