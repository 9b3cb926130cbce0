namespace RENLAREL.Models.Integration.Datev;

/// <summary>
/// Exit code of a KrExport call and what it exported.
/// </summary>
public class DatevProcessExecutionResult
{
    public int StatusCode { get; set; }
    public DatevProcessExecutionDetails ExecutionDetails { get; set; }
}
