/*
 * Declares reading Windows event log entries, 100 rows by default, and posting event IDs with a
 * bool result.
 */
using RENLAREL.Models;
using RENLAREL.Models.WindowsLog;

namespace RENLAREL.Services.WindowsLog
{
    public interface IWindowsLogService
    {
        Task<LogData<WindowsEventLogEntry>> GetWindowsLogs(ConnectionCredentials connectionCredentials, int rowCount = 100);
        Task<bool> PostWindowsLogEventIDs(ConnectionCredentials connectionCredentials, string[] eventIDs);
    }
}
