namespace RENLAREL.Models.DatabaseSettings;

/// <summary>
/// Rename (move) of a format.
/// </summary>
public class MoveFormatModel
{
    public string SourceFormatID { get; set; }
    public string TargetFormatID { get; set; }
}
