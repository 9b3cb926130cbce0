namespace RENLAREL.Hubs
{
    /// <summary>
    /// Client methods of <see cref="MaintenanceHub"/>.
    /// </summary>
    public interface IMaintenanceHub
    {
        /// <summary>
        /// The maintenance mode of the client's database was switched on.
        /// </summary>
        Task MaintenanceModeActivated();
    }
}
