namespace RENLAREL.Models.Hubs
{
    /// <summary>
    /// A user connected to a product data table group of the PDT hub.
    /// </summary>
    /// <param name="Username">The user's name.</param>
    /// <param name="ConnectionId">The SignalR connection of the user.</param>
    public record PDTHubUser(string Username, string ConnectionId);
}
