/*
 * Fetches the whole object tree metadata for a cluster connection through one stored procedure
 * call and returns the connector's result as is.
 */
using RENLAREL.Models;
using RENLAREL.Models.DatabaseSettings;

namespace RENLAREL.Services.DatabaseSettings;

public class ObjectExplorerService(
    IClusterConnector clusterConnector
) : IObjectExplorerService
{
    private readonly IClusterConnector _clusterConnector = clusterConnector;

    /// <summary>
    /// No filter parameters are sent, so every row the procedure returns comes back in one
    /// collection.
    /// </summary>
    public async Task<GetStoredProcedureResult<IReadOnlyCollection<ObjectMetadata>>> GetAllObjects(ConnectionCredentials connectionCredentials)
    {
        GetStoredProcedureResult<IReadOnlyCollection<ObjectMetadata>> result = await _clusterConnector.GetCollection<ObjectMetadata>(
            connectionCredentials,
            "system.spGET_ObjectTree",
            new { }
        );
        return result;
    }
}
