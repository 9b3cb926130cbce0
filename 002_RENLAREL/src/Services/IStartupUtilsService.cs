/*
 * Declares stopping all running pipelines across the given database servers.
 */
using RENLAREL.Models.AppConfiguration;
using System.Threading.Tasks;

namespace RENLAREL.Services
{
	public interface IStartupUtilsService
	{
		Task StopAllRunningPipelines(DatabaseServers databaseServers);
	}
}
