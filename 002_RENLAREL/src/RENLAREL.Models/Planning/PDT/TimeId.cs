namespace RENLAREL.Models.Planning.PDT;

/// <summary>
/// A point of the time axis of a product (sx_pf_GET_TimeIDs).
/// </summary>
public class TimeId
{
    public string FactoryID { get; set; }
    public string ProductLineID { get; set; }
    public string ProductID { get; set; }

    /// <summary>
    /// Date as yyyyMMdd.
    /// </summary>
    public long TimeID { get; set; }
    public string FormatID { get; set; }
}
