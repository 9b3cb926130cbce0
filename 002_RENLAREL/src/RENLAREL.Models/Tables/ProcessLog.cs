namespace RENLAREL.Models.Tables;

/// <summary>
/// A row of the process log (system.spGET_ProcessLog).
/// </summary>
public class ProcessLog
{
    public string ProcessName { get; set; }
    public string StatusCODE { get; set; }
    public string LogMessage { get; set; }
    public DateTime? StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public DateTime? Timestamp { get; set; }
}
