namespace RENLAREL.Models.Planning.PDT;

/// <summary>
/// A value series ID and the ID it gets.
/// </summary>
public class MoveValueSeriesData
{
    public string SourceValueSerieID { get; set; }
    public string TargetValueSerieID { get; set; }
}
