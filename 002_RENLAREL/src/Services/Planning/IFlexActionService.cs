/*
 * Declares row-based flex actions. Reading, searching and drilling return rows as string-keyed
 * dictionaries inside stored-procedure results, while posting writes through a PostFlexAction
 * model.
 */
using RENLAREL.Models;
using RENLAREL.Models.FlexAction;
using System.Collections.Generic;

namespace RENLAREL.Services.Planning
{
    public interface IFlexActionService
    {
        Task<GetStoredProcedureResult<IReadOnlyCollection<IDictionary<string, object>>>> GetFlexAction(ConnectionCredentials connectionCredentials, GetFlexAction model);

        Task<ExecuteSqlCommandResult> PostFlexAction(ConnectionCredentials connectionCredentials, PostFlexAction model);

        Task<GetStoredProcedureResult<IReadOnlyCollection<IDictionary<string, object>>>> FlexSearch(ConnectionCredentials connectionCredentials, GetFlexAction model);

        Task<GetStoredProcedureResult<IReadOnlyCollection<IDictionary<string, object>>>> FlexDrill(ConnectionCredentials connectionCredentials, GetFlexAction model);

        /// <summary>
        /// The access checks take the same models as the get and post calls, so a caller can check
        /// access before making those calls.
        /// </summary>
        Task<bool> HasAccessToGetFlexAction(ConnectionCredentials connectionCredentials, GetFlexAction model);

        Task<bool> HasAccessToPostFlexAction(ConnectionCredentials connectionCredentials, PostFlexAction model);
    }
}
