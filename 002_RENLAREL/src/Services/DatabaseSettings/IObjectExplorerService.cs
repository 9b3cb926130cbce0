/*
 * Declares reading metadata for all database objects of one connection, wrapped in a result type.
 */
using RENLAREL.Models;
using RENLAREL.Models.DatabaseSettings;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RENLAREL.Services.DatabaseSettings
{
    public interface IObjectExplorerService
    {
        public Task<GetStoredProcedureResult<IReadOnlyCollection<ObjectMetadata>>> GetAllObjects(
	        ConnectionCredentials connectionCredentials);
    }
}
