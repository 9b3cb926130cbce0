using RENLAREL.Models;
using RENLAREL.Models.Tables;

namespace RENLAREL.Services.Integration
{
    /// <summary>
    /// Reads the process logs of a database (see <see cref="ProcessLogService"/>).
    /// </summary>
    public interface IProcessLogService
    {
        Task<List<ProcessLog>> GetAllProcessLogs(ConnectionCredentials connectionCredentials);
    }
}
