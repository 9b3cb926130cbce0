/*
 * Declares a single asynchronous lookup of the sidebar URL string for a connection.
 */
using RENLAREL.Models;

namespace RENLAREL.Services.Sidebar
{
    public interface ISidebarService
    {
        Task<string> GetSidebarUrl(ConnectionCredentials connectionCredentials);
    }
}
