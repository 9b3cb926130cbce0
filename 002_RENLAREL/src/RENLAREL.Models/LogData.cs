namespace RENLAREL.Models;

/// <summary>
/// Log entries as shown in a log view.
/// </summary>
public class LogData<T>
{
    public IReadOnlyCollection<T> LogEntries { get; set; } = new List<T>();

    /// <summary>
    /// IDs of the entries shown (e.g. Windows event IDs), when the view filters by them.
    /// </summary>
    public string[] VisibleIDs { get; set; } = Array.Empty<string>();
}
