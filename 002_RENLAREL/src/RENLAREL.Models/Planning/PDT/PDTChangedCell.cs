namespace RENLAREL.Models.Planning.PDT;

/// <summary>
/// A cell changed in the client.
/// </summary>
public class PDTChangedCell
{
    public string ValueSeriesId { get; set; }
    public int TimeId { get; set; }
    public int Row { get; set; }
    public int Column { get; set; }
    public string Formula { get; set; }
    public dynamic Value { get; set; }
}
