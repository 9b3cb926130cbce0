using RENLAREL.Models;

namespace RENLAREL.Services
{
    /// <summary>
    /// Runs OData stored procedures and returns their rows as dynamic objects (older OData path, see <see cref="ODataClusterConnector"/>).
    /// </summary>
    public interface IODataClusterConnector
    {
        IEnumerable<dynamic> GetDyn(ConnectionCredentials connectionCredentials, string operation, object parameters, bool useDatabaseOperationTimeout, int commandTimeout);
    }
}
