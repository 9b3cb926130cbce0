/*
 * Declares listing the application log file names and reading the content of one log file by its
 * name.
 */
using System.Threading.Tasks;

namespace RENLAREL.Services.ApplicationLog
{
	public interface IApplicationLogService
	{
		Task<string[]> GetApplicationLogFileNames();
		Task<string> GetApplicationLogFileContent(string logFileName);
	}
}
