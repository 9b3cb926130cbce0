using RENLAREL.Extensions;
using RENLAREL.Models;
using RENLAREL.Services;

namespace RENLAREL.Flexmonster.Parsers;

/// <summary>
/// A pivot data source that is a stored procedure of the cluster: the index names the procedure, its result set is the data.
/// </summary>
public class StoredProcedureParser : IParser
{
    private readonly IClusterConnector _clusterConnector;
    private readonly ConnectionCredentials _connectionCredentials;

    public StoredProcedureParser(IClusterConnector clusterConnector, ConnectionCredentials connectionCredentials)
    {
        this._clusterConnector = clusterConnector;
        this._connectionCredentials = connectionCredentials;
    }

    public async Task<IReadOnlyCollection<IDictionary<string, object>>> Parse(string index)
    {
        if (this._clusterConnector == null || this._connectionCredentials == null)
        {
            throw new InvalidOperationException("The stored procedure parser has no cluster to read from.");
        }

        return await this._clusterConnector.GetDyn(this._connectionCredentials, index, new { }).ToData();
    }
}
