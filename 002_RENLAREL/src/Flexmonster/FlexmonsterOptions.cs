namespace RENLAREL.Flexmonster;

/// <summary>
/// Settings of the Flexmonster pivot data served by the app (section "Flexmonster" of the configuration).
/// </summary>
public class FlexmonsterOptions
{
    /// <summary>
    /// How long the rows read for a pivot data source stay cached, in minutes.
    /// </summary>
    public int DataStorageExpirationMinutes { get; set; } = 5;
}
