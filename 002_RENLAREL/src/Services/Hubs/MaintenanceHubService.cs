using Microsoft.AspNetCore.SignalR;
using RENLAREL.Hubs;

namespace RENLAREL.Services.Hubs
{
	/// <summary>
	/// Tells the clients of a cluster (its maintenance group on <see cref="MaintenanceHub"/>) that maintenance mode was switched on.
	/// </summary>
	public class MaintenanceHubService : IMaintenanceHubService
	{
		private readonly IHubContext<MaintenanceHub, IMaintenanceHub> _hubContext;

		public MaintenanceHubService(IHubContext<MaintenanceHub, IMaintenanceHub> hubContext)
		{
			_hubContext = hubContext;
		}

		public void MaintenanceModeActivated(string server, string cluster)
		{
			_hubContext.Clients.Group($"{server}/{cluster}").MaintenanceModeActivated();
		}
	}
}
