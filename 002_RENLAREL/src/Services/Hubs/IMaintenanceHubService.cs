/*
 * Declares a notification that maintenance mode was activated for a server and cluster.
 */
namespace RENLAREL.Services.Hubs
{
	public interface IMaintenanceHubService
	{
		void MaintenanceModeActivated(string server, string cluster);
	}
}
