namespace RENLAREL.Models.DatabaseModels.SqlModels;

/// <summary>
/// Unit of a command timeout.
/// </summary>
public enum SqlTimeoutUnit
{
    Seconds,
    Minutes
}
