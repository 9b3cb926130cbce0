namespace RENLAREL.Models.Planning.PDT;

/// <summary>
/// A move of a value series whose target ID is still taken: it goes through a temporary ID.
/// </summary>
public class MoveValueSeriesDataWithTempID : MoveValueSeriesData
{
    public string TempID { get; set; }

    public MoveValueSeriesDataWithTempID(MoveValueSeriesData data)
    {
        this.SourceValueSerieID = data.SourceValueSerieID;
        this.TargetValueSerieID = data.TargetValueSerieID;
        this.TempID = "~" + Guid.NewGuid().ToString("N")[..12];
    }
}
