using RENLAREL.Models;
using RENLAREL.Models.DatabaseSettings;
using RENLAREL.Models.Planning.Lists;

namespace RENLAREL.Services;

/// <summary>
/// The cluster's lists (value lists a value series can offer) and their values.
/// </summary>
public class ListService : IListService
{
    private readonly IClusterConnector _clusterConnector;

    public ListService(IClusterConnector clusterConnector)
    {
        this._clusterConnector = clusterConnector;
    }

    public async Task<GetStoredProcedureResult<IReadOnlyCollection<List>>> GetLists(ConnectionCredentials connectionCredentials)
    {
        return await _clusterConnector.GetCollection<List>(connectionCredentials, "sx_pf_GET_Lists", new { });
    }

    public async Task<GetStoredProcedureResult<IReadOnlyCollection<ListValue>>> GetListValues(
        ConnectionCredentials connectionCredentials, string listId)
    {
        return await _clusterConnector.GetCollection<ListValue>(connectionCredentials, "sx_pf_GET_ListValues",
            new { ListID = listId });
    }

    public async Task<ExecuteSqlCommandResult> UpdateList(ConnectionCredentials connectionCredentials, List list)
    {
        return await _clusterConnector.ExecuteAsync(connectionCredentials, "sx_pf_POST_List",
            new { list.ListID, list.Description, list.Datentyp });
    }

    public async IAsyncEnumerable<ExecuteSqlCommandResult> UpdateLists(ConnectionCredentials connectionCredentials,
        IEnumerable<List> lists)
    {
        foreach (var list in lists)
        {
            yield return await UpdateList(connectionCredentials, list);
        }
    }

    public async Task<ExecuteSqlCommandResult> CopyList(ConnectionCredentials connectionCredentials, CopyModel copyModel)
    {
        return await _clusterConnector.ExecuteAsync(connectionCredentials, "sx_pf_COPY_List",
            new { SourceListID = copyModel.SourceItemId, TargetListID = copyModel.TargetItemId });
    }

    public async Task<ExecuteSqlCommandResult> MoveList(ConnectionCredentials connectionCredentials,
        MoveListModel moveListModel)
    {
        return await _clusterConnector.ExecuteAsync(connectionCredentials, "sx_pf_MOVE_List",
            new { moveListModel.SourceListID, moveListModel.TargetListID });
    }

    public async Task<ExecuteSqlCommandResult> DeleteList(ConnectionCredentials connectionCredentials, string listId)
    {
        return await _clusterConnector.ExecuteAsync(connectionCredentials, "sx_pf_DELETE_List", new { ListID = listId });
    }

    public async Task<ExecuteSqlCommandResult> UpdateListValue(ConnectionCredentials connectionCredentials,
        ListValue listValue)
    {
        // A key of 0 adds a new value; the procedure answers 401 when the list already holds the value.
        return await _clusterConnector.ExecuteAsync(connectionCredentials, "sx_pf_POST_ListValue",
            new
            {
                listValue.ListValueKey,
                listValue.ListID,
                listValue.ValueText,
                listValue.FormatID,
                listValue.ValueInt
            });
    }

    public async IAsyncEnumerable<ExecuteSqlCommandResult> UpdateListValues(ConnectionCredentials connectionCredentials,
        IEnumerable<ListValue> listValues)
    {
        foreach (var listValue in listValues)
        {
            yield return await UpdateListValue(connectionCredentials, listValue);
        }
    }

    public async Task<ExecuteSqlCommandResult> DeleteListValue(ConnectionCredentials connectionCredentials,
        int listValueKey)
    {
        return await _clusterConnector.ExecuteAsync(connectionCredentials, "sx_pf_DELETE_ListValue",
            new { ListValueKey = listValueKey });
    }
}
