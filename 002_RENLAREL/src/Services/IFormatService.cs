/*
 * Declares format maintenance against the database: listing, copying, moving, deleting and
 * updating formats, either one at a time or as a batch.
 */
using RENLAREL.Models;
using RENLAREL.Models.DatabaseSettings;
using RENLAREL.Models.Planning;
using Format = RENLAREL.Models.Planning.Format;

namespace RENLAREL.Services;

public interface IFormatService
{
    /// <summary>
    /// CopyModel comes from the DatabaseSettings models, the same type IListService.CopyList takes.
    /// </summary>
    Task<ExecuteSqlCommandResult> CopyFormat(ConnectionCredentials connectionCredentials, CopyModel copyModel);
    Task<ExecuteSqlCommandResult> DeleteFormat(ConnectionCredentials connectionCredentials, string formatId);
    Task<GetStoredProcedureResult<IReadOnlyCollection<Models.Planning.Format>>> GetFormats(ConnectionCredentials connectionCredentials);
    Task<ExecuteSqlCommandResult> MoveFormat(ConnectionCredentials connectionCredentials, MoveFormatModel moveFormatModel);
    /// <summary>
    /// Updates a single format, while UpdateFormats below takes many.
    /// </summary>
    Task<ExecuteSqlCommandResult> UpdateFormat(ConnectionCredentials connectionCredentials, Models.Planning.Format format);
    /// <summary>
    /// Returns results as an async stream, which the caller must enumerate to receive them.
    /// </summary>
    IAsyncEnumerable<ExecuteSqlCommandResult> UpdateFormats(ConnectionCredentials connectionCredentials, IEnumerable<Models.Planning.Format> formats);
}
