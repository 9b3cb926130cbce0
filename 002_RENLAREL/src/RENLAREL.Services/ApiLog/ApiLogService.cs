/*
 * Fetches API log rows from the cluster by running a stored procedure through the cluster
 * connector, and wraps the rows in a LogData report.
 */
using RENLAREL.Extensions;
using RENLAREL.Models;
using RENLAREL.Models.ApiLog;

namespace RENLAREL.Services.ApiLog;

public class ApiLogService : IApiLogService
{
    private readonly IClusterConnector _clusterConnector;

    public ApiLogService(IClusterConnector clusterConnector)
    {
        _clusterConnector = clusterConnector;
    }

    public async Task<LogData<ApiLogEntry>> GetApiLogs(ConnectionCredentials connectionCredentials, int rowCount = 1000)
    {
        var apiLogReport = new LogData<ApiLogEntry>();
        // The rowCount argument is passed as the procedure's RowCount parameter, so by default
        // 1000 is sent.
        apiLogReport.LogEntries = await _clusterConnector.GetCollection<ApiLogEntry>(connectionCredentials, "system.spGET_APILog", new {RowCount = rowCount}).ToData();
        return apiLogReport;
    }
}
