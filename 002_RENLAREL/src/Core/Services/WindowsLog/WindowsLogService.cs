/*
 * Reads recent entries from the System and Application Windows event logs, filtered by a list of
 * event IDs stored as a per-user JSON preference. A built-in default list applies when none is
 * saved. Each log is queried for the last 14 days, and only records whose ID is in the list are
 * kept. The entries are then merged, sorted newest first and cut to rowCount.
 * PostWindowsLogEventIDs writes under the same preference key that reads use.
 */
using RENLAREL.Models;
using RENLAREL.Models.WindowsLog;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace RENLAREL.Services.WindowsLog
{
    public class WindowsLogService : IWindowsLogService
    {
        /// <summary>
        /// nameof yields the constant's own name, so the preference key is
        /// "WindowsLogEventIDsName".
        /// </summary>
        private const string WindowsLogEventIDsName = nameof(WindowsLogEventIDsName);

        private readonly IUserPreferenceService _userPreferenceService;
        private readonly string[] EventLogNames = { "System", "Application" };
        private readonly string[] DefaultEventIDs = { "41", "1001", "1074", "6006", "6008" };

        public WindowsLogService(IUserPreferenceService userPreferenceService)
        {
            _userPreferenceService = userPreferenceService;
        }

        public async Task<LogData<WindowsEventLogEntry>> GetWindowsLogs(ConnectionCredentials connectionCredentials, int rowCount = 100)
        {
            var eventIDs = await GetWindowsLogEventIDs(connectionCredentials);
            // The ID list is returned with the entries, so the caller sees which IDs the result
            // was filtered by.
            return GetWindowsLogs(EventLogNames, eventIDs, rowCount);
        }

        public async Task<bool> PostWindowsLogEventIDs(ConnectionCredentials connectionCredentials, string[] eventIDs)
        {
            return await _userPreferenceService.SetJSONSetting(connectionCredentials, WindowsLogEventIDsName, eventIDs);
        }

        private async Task<string[]> GetWindowsLogEventIDs(ConnectionCredentials connectionCredentials)
        {
            return await _userPreferenceService.GetJSONSetting(connectionCredentials, WindowsLogEventIDsName, this.DefaultEventIDs);
        }

        private static LogData<WindowsEventLogEntry> GetWindowsLogs(string[] eventLogNames, string[] eventIDs, int rowCount)
        {
            var logEntries = new List<WindowsEventLogEntry>();
            foreach (var eventLogName in eventLogNames)
            {
                logEntries.AddRange(GetWindowsLogsByName(eventLogName, eventIDs));
            }

            // Sorting after both logs are merged makes rowCount a limit on the combined total. For
            // example, with rowCount 100 and 80 System plus 50 Application matches, the result
            // holds the 100 newest of the 130.
            return new LogData<WindowsEventLogEntry>
            {
                VisibleIDs = eventIDs,
                LogEntries = [.. logEntries.OrderByDescending(e => e.TimeCreated).Take(rowCount)]
            };
        }

        private static List<WindowsEventLogEntry> GetWindowsLogsByName(string eventLogName, string[] eventIDs)
        {
            var logEntries = new List<WindowsEventLogEntry>();

            // Off Windows, every log yields an empty list, so the result has no entries but still
            // carries the IDs.
            if (OperatingSystem.IsWindows() == false)
            {
                Log.Warning("There was an attempt to get Windows Logs while running on different operation system");
                return logEntries;
            }

            var path = eventLogName;
            // The cutoff is 14 days before now, formatted as the timestamp literal for the XPath
            // TimeCreated comparison.
            var eventTime = DateTime.Now.AddDays(-14).ToString("yyyy-MM-ddTHH:mm:ss.000000000Z", CultureInfo.InvariantCulture);
            // The query filters only by time. ID filtering happens in the loop below.
            var eventQuery = $"*[System[TimeCreated[@SystemTime >= '{eventTime}']]]";

            var logReader = new EventLogReader(new EventLogQuery(path, PathType.LogName, eventQuery));

            try
            {
                // ReadEvent returns null once the query's results are exhausted, which ends the
                // loop.
                for (EventRecord eventInstance = logReader.ReadEvent(); eventInstance != null; eventInstance = logReader.ReadEvent())
                {
                    // The IDs are compared as strings, so saved IDs must match the plain decimal
                    // form. For example, "1074" matches, but " 1074" or "01074" does not.
                    if (eventIDs.Contains(eventInstance.Id.ToString()))
                    {
                        logEntries.Add(new WindowsEventLogEntry
                        {
                            EventID = eventInstance.Id,
                            LogName = eventInstance.LogName,
                            Source = eventInstance.ProviderName,
                            TimeCreated = eventInstance.TimeCreated,
                            Description = eventInstance.FormatDescription(),
                        });
                    }
                }

                return logEntries;
            }
            finally
            {
                // Disposing in finally releases the reader even when reading or formatting a
                // record throws.
                logReader?.Dispose();
            }
        }
    }
}
