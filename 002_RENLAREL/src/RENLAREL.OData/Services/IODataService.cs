using System.Collections.Generic;
using System.Threading.Tasks;
using RENLAREL.Models;
using RENLAREL.OData.Models;

namespace RENLAREL.OData.Services;

/// <summary>
/// Reads and posts OData entities through the <c>odata.*</c> stored procedures of a database.
/// </summary>
public interface IODataService
{
    Task<IReadOnlyCollection<RenlarelOData>> GetEntities(ConnectionCredentials connectionCredentials, string procedure);

    Task<RenlarelOData> GetSingleEntity(ConnectionCredentials connectionCredentials, string procedure, int key);

    Task<IReadOnlyCollection<RenlarelOData>> PostEntity(ConnectionCredentials connectionCredentials, string procedure, dynamic postBody);

    Task<IReadOnlyCollection<RenlarelOData>> PostEntity(ConnectionCredentials connectionCredentials, string procedure, string postBody);
}
