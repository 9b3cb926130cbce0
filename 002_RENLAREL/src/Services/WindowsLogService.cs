/*
 * Reads recent entries from the System and Application event logs and keeps only those whose event
 * ID is in a per-user list. The list is stored as a JSON user preference under one fixed key, and
 * the built-in defaults are used when none has been saved. The entries from both logs are merged,
 * sorted newest first and cut to the requested row count. Posting a new ID list writes it under
 * the same key, so the next read filters with it.
 */
using RENLAREL.Models.WindowsLog;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using RENLAREL.Models.DatabaseModels.UserPreferencesModels;
using RENLAREL.Models;
using Serilog;

namespace RENLAREL.Services;

public class WindowsLogService : IWindowsLogService
{
    /// <summary>
    /// Preference key shared by the read and the write of the ID list; if it changes, ID lists
    /// saved under the old key are no longer found.
    /// </summary>
    private const string WindowsLogEventIDsName = "WindowsLogEventIDsName";

    private readonly IUserPreferenceService _userPreferenceService;

    private readonly string[] EventLogNames = new string[] { "System", "Application" };

    /// <summary>
    /// Fallback filter when no preference is stored; the IDs are kept as strings because they are
    /// matched against each record's Id.ToString().
    /// </summary>
    private readonly string[] DefaultEventIDs = new string[] { "41", "1001", "1074", "6006", "6008" };

    public WindowsLogService(IUserPreferenceService userPreferenceService)
    {
        _userPreferenceService = userPreferenceService;
    }

    /// <summary>
    /// Get most recent Windows Logs.
    /// </summary>
    /// <param name="rowCount">Number of records.</param>
    public LogData<WindowsEventLogEntry> GetWindowsLogs(ConnectionCredentials connectionCredentials, int rowCount = 100)
    {
        var eventIDs = GetWindowsLogEventIDs(connectionCredentials);

        return GetWindowsLogs(EventLogNames, eventIDs, rowCount);
    }

    /// <summary>
    /// Post Windows Log Event IDs.
    /// </summary>
    /// <param name="eventIDs">Event IDs.</param>
    public bool PostWindowsLogEventIDs(ConnectionCredentials connectionCredentials, string[] eventIDs)
    {
        return _userPreferenceService.SetJSONSetting(connectionCredentials, WindowsLogEventIDsName, eventIDs);
    }

    private string[] GetWindowsLogEventIDs(ConnectionCredentials connectionCredentials)
    {
        return _userPreferenceService.GetJSONSetting(connectionCredentials, WindowsLogEventIDsName, DefaultEventIDs);
    }

    /// <summary>
    /// Gets the Events from the given Event Log Names with the provided Event IDs.
    /// </summary>
    /// <param name="eventLogNames">Event Log Names.</param>
    /// <param name="eventIDs">Event IDs.</param>
    /// <param name="rowCount">Number of records to return.</param>
    private static LogData<WindowsEventLogEntry> GetWindowsLogs(string[] eventLogNames, string[] eventIDs, int rowCount)
    {
        List<WindowsEventLogEntry> windowsEventList = new();

        foreach (string eventLogName in eventLogNames)
        {
            windowsEventList.AddRange(GetWindowsLogsByName(eventLogName, eventIDs));
        }

        // Sorting happens after both logs are merged, so rowCount caps the combined set. For
        // example, with rowCount 100, 80 System matches and 50 Application matches, the result is
        // the 100 newest of all 130. VisibleIDs returns the filter that was applied.
        return new LogData<WindowsEventLogEntry>
        {
            VisibleIDs = eventIDs,
            LogEntries = windowsEventList
                .OrderByDescending(e => e.TimeCreated)
                .Take(rowCount)
                .ToList()
        };
    }

    /// <summary>
    /// Gets the Events from the given Logs with the provided Event IDs.
    /// </summary>
    /// <param name="eventLogName">Event Log Name.</param>
    /// <param name="eventIDs">Event IDs.</param>
    private static List<WindowsEventLogEntry> GetWindowsLogsByName(string eventLogName, string[] eventIDs)
    {
        List<WindowsEventLogEntry> windowsEventList = new();

        // On other platforms the method gives back an empty list, so the caller receives no
        // entries instead of an exception.
        if (OperatingSystem.IsWindows() == false)
        {
            Log.Warning("There was an attempt to get Windows Logs while running on different operation system");

            return windowsEventList;
        }

        // The XPath query filters by creation time inside the reader, so only events from the last
        // 14 days are read, and the ID check below runs on that smaller set.
        var logTime = DateTime.Now.AddDays(-14);
        var logFormatted = logTime.ToString("yyyy-MM-ddTHH:mm:ss.000000000Z", CultureInfo.InvariantCulture);
        var eventLogQueryCriteria = "*[System[TimeCreated[@SystemTime >= '" + logFormatted + "']]]";

        EventLogQuery eventsQuery = new EventLogQuery(eventLogName, PathType.LogName, eventLogQueryCriteria);

        using (var logReader = new EventLogReader(eventsQuery))
        {
            EventRecord? eventInstance;

            // ReadEvent returns null once the query results are used up, which ends the loop.
            while ((eventInstance = logReader.ReadEvent()) != null)
            {

                // The match is a string comparison, so the stored ID "41" matches an event whose
                // Id is 41.
                if (eventIDs.Contains(eventInstance.Id.ToString()))
                {
                    windowsEventList.Add(new WindowsEventLogEntry
                    {
                        EventID = eventInstance.Id,
                        LogName = eventInstance.LogName,
                        Source = eventInstance.ProviderName,
                        TimeCreated = eventInstance.TimeCreated,
                        Description = eventInstance.FormatDescription()
                    });
                }
            }
        }

        return windowsEventList;
    }
}
