/*
 * Declares an asynchronous read of API log entries for one connection, with rowCount defaulting to
 * 1000.
 */
using RENLAREL.Models;
using RENLAREL.Models.ApiLog;
using System.Threading.Tasks;

namespace RENLAREL.Services.ApiLog
{
	public interface IApiLogService
	{
		Task<LogData<ApiLogEntry>> GetApiLogs(ConnectionCredentials connectionCredentials, int rowCount = 1000);
	}
}
