/*
 * Declares the contract for actions stored in a database reached through ConnectionCredentials. It
 * covers reading actions, per-action data and execution logs; saving, copying, deleting and
 * importing actions; running an action and its list SQL; and reading field lists. Reads come back
 * wrapped in GetStoredProcedureResult, and writes as ExecuteSqlCommandResult or a collection of
 * them.
 */
using RENLAREL.Models.Planning.PDT;
using RENLAREL.Models;

namespace RENLAREL.Services;

public interface IActionService
{
    Task<GetStoredProcedureResult<IReadOnlyCollection<Models.Action>>> GetActions(
        ConnectionCredentials connectionCredentials);

    Task<GetStoredProcedureResult<ExecuteActionData>> GetActionData(ConnectionCredentials connectionCredentials,
        ExecuteActionModel executeActionModel);

    /// <summary>
    /// Returns a plain bool synchronously rather than a result wrapper, so callers get no error
    /// detail from this check.
    /// </summary>
    bool IsListSqlValid(ConnectionCredentials connectionCredentials, Models.Action action);

    Task<GetStoredProcedureResult<IReadOnlyCollection<SelectableAction>>> FetchActionList(
        ConnectionCredentials connectionCredentials, ActionContextPayload payload);

    Task<GetStoredProcedureResult<IReadOnlyCollection<ActionLogEntry>>> GetActionExecutionLogs(
        ConnectionCredentials connectionCredentials);

    /// <summary>
    /// Takes no credentials: it works on an already fetched result of the same type GetActions
    /// returns, and hands back that same wrapper shape.
    /// </summary>
    Task<GetStoredProcedureResult<IReadOnlyCollection<Models.Action>>> ValidateActions(
        GetStoredProcedureResult<IReadOnlyCollection<Models.Action>> actions);

    Task<ExecuteSqlCommandResult> PostAction(ConnectionCredentials connectionCredentials, Models.Action action);
    Task<ExecuteSqlCommandResult> CopyAction(ConnectionCredentials connectionCredentials, CopyActionModel model);
    /// <summary>
    /// The result is a DataSet, which can hold several result tables from one batch; loggingEnabled
    /// is a required flag with no default.
    /// </summary>
    Task<GetStoredProcedureResult<DataSet>> ExecuteListSql(ConnectionCredentials connectionCredentials,
        ExecuteActionModel executeActionModel, bool loggingEnabled);

    /// <summary>
    /// Takes several ids at once and returns a collection of results rather than one, so callers
    /// must inspect each entry.
    /// </summary>
    Task<IReadOnlyCollection<ExecuteSqlCommandResult>> DeleteActions(ConnectionCredentials connectionCredentials,
        IReadOnlyCollection<string> actionIds);

    Task<IReadOnlyCollection<ExecuteSqlCommandResult>> ImportActionsFromJson(
        ConnectionCredentials connectionCredentials, ImportActionModel importActionModel);

    /// <summary>
    /// Looks up by action id, while FetchFieldList and FetchFieldNames take a full Action object
    /// instead.
    /// </summary>
    Task<GetStoredProcedureResult<IReadOnlyCollection<LayoutOption>>> GetFieldList(
        ConnectionCredentials connectionCredentials,
        string actionId);

    Task<GetStoredProcedureResult<IReadOnlyCollection<LayoutOption>>> FetchFieldList(
        ConnectionCredentials connectionCredentials,
        Models.Action action);
    Task<IReadOnlyCollection<string>> FetchFieldNames(
        ConnectionCredentials connectionCredentials,
        Models.Action action);

    Task<IReadOnlyCollection<ExecuteSqlCommandResult>> ExecuteAction(ConnectionCredentials connectionCredentials,
        ExecuteActionModel executeActionModel);

    /// <summary>
    /// Returns a bare collection of PDTChangedCell with no result wrapper, so no status travels
    /// with it.
    /// </summary>
    Task<IReadOnlyCollection<PDTChangedCell>> VerifyCells(ConnectionCredentials connectionCredentials,
        VerifyPDTAction verifyAction);
}
