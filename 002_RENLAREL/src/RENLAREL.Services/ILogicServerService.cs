using RENLAREL.Models;
using RENLAREL.Models.AppConfiguration;

namespace RENLAREL.Services
{
    /// <summary>
    /// The logic server configuration of a database (see <see cref="LogicServerService"/>).
    /// </summary>
    public interface ILogicServerService
    {
        Task<LogicServerConfig> GetLogicServerConfig(ConnectionCredentials connectionCredentials);
    }
}
