/*
 * Declares list maintenance against the database. Lists and their values are read, copied, moved,
 * deleted and updated separately; list values are fetched by listId and deleted by an int key, and
 * both have single and batch update methods.
 */
using RENLAREL.Models;
using RENLAREL.Models.DatabaseSettings;
using RENLAREL.Models.Planning.Lists;

namespace RENLAREL.Services;

    public interface IListService
    {
        Task<ExecuteSqlCommandResult> CopyList(ConnectionCredentials connectionCredentials, CopyModel copyModel);
        Task<ExecuteSqlCommandResult> DeleteList(ConnectionCredentials connectionCredentials, string listId);
        /// <summary>
        /// Takes an int listValueKey, while lists themselves are deleted by a string id.
        /// </summary>
        Task<ExecuteSqlCommandResult> DeleteListValue(ConnectionCredentials connectionCredentials, int listValueKey);
        /// <summary>
        /// List here is the model from Planning.Lists; it does not clash with the generic
        /// List&lt;T&gt; because the generic form needs a type argument.
        /// </summary>
        Task<GetStoredProcedureResult<IReadOnlyCollection<List>>> GetLists(ConnectionCredentials connectionCredentials);
        Task<GetStoredProcedureResult<IReadOnlyCollection<ListValue>>> GetListValues(ConnectionCredentials connectionCredentials, string listId);
        Task<ExecuteSqlCommandResult> MoveList(ConnectionCredentials connectionCredentials, MoveListModel moveListModel);
        Task<ExecuteSqlCommandResult> UpdateList(ConnectionCredentials connectionCredentials, List list);
        /// <summary>
        /// The batch updates for lists and list values return async streams of results, which the
        /// caller must enumerate to receive them.
        /// </summary>
        IAsyncEnumerable<ExecuteSqlCommandResult> UpdateLists(ConnectionCredentials connectionCredentials, IEnumerable<List> lists);
        Task<ExecuteSqlCommandResult> UpdateListValue(ConnectionCredentials connectionCredentials, ListValue listValue);
        IAsyncEnumerable<ExecuteSqlCommandResult> UpdateListValues(ConnectionCredentials connectionCredentials, IEnumerable<ListValue> listValues);
    }
