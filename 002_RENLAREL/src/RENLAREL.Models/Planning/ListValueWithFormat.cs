namespace RENLAREL.Models.Planning;

/// <summary>
/// A list value with the colors of its format.
/// </summary>
public class ListValueWithFormat
{
    public string ListID { get; set; }
    public string Datentyp { get; set; }
    public string ValueText { get; set; }
    public long ValueInt { get; set; }
    public string BackgroundColor { get; set; }
    public string FontColor { get; set; }
}
