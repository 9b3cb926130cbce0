using RENLAREL.Models;

namespace RENLAREL.Services.Integration.LoopTable
{
    /// <summary>
    /// Reads the active filters of a loop table (see <see cref="LoopTableService"/>).
    /// </summary>
    public interface ILoopTableService
    {
        Dictionary<string, List<string>> GetActiveLoopTableFilters(ConnectionCredentials connectionCredentials, string loopTableName);
    }
}
