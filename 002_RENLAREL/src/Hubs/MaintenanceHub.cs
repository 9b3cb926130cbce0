/*
 * SignalR hub that groups connections by server and cluster so that a maintenance notice reaches
 * only the clients that joined that pair. Clients join and leave through the group methods, and
 * MaintenanceModeActivated then calls the matching group, whose name comes from the shared helper.
 */
using Microsoft.AspNetCore.SignalR;

namespace RENLAREL.Hubs
{
    public class MaintenanceHub : Hub<IMaintenanceHub>
    {
        public void MaintenanceModeActivated(string server, string cluster)
        {
            Clients.Group(GetClusterMaintenanceGroupName(server, cluster)).MaintenanceModeActivated();
        }

        /// <summary>
        /// Add client to a SignalR group in-order to logically group related clients.
        /// </summary>
        public async Task AddToMaintenanceGroup(string server, string cluster)
        {
            await Groups.AddToGroupAsync(Context.ConnectionId, GetClusterMaintenanceGroupName(server, cluster));
        }

        public async Task RemoveFromMaintenanceGroup(string server, string cluster)
        {
            await Groups.RemoveFromGroupAsync(Context.ConnectionId, GetClusterMaintenanceGroupName(server, cluster));
        }

        public string GetClusterMaintenanceGroupName(string server, string cluster)
        {
            // Example: server S and cluster C give the group name S/C.
            return $"{server}/{cluster}";
        }

    }
}
