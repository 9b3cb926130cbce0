namespace RENLAREL.Models.WindowsLog;

/// <summary>
/// An entry of the Windows event log.
/// </summary>
public class WindowsEventLogEntry
{
    public int EventID { get; set; }
    public string LogName { get; set; }
    public string Source { get; set; }
    public string Description { get; set; }
    public DateTime? TimeCreated { get; set; }
}
