namespace RENLAREL.DTOs.Integration.DataSource;

/// <summary>
/// State of a DATEV client export.
/// </summary>
public enum DatevClientExecutionStatus
{
    Queued,
    Exported,
    Error
}
