namespace RENLAREL.Models.Planning.Enum;

/// <summary>
/// Unit of the time axis of a product data table.
/// </summary>
public enum TimelineUnit
{
    None,
    Year,
    Month,
    Day,

    /// <summary>
    /// Same as <see cref="Day"/> (the name the cell generator uses).
    /// </summary>
    Days = Day
}
