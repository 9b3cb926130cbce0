/*
 * Lists, edits, imports, copies, deletes and runs configurable SQL "actions", each of which
 * carries a list query, an action query, a display condition and layout options. Read paths load
 * every action through the cluster connector and rewrite condition keys. They then build an
 * ActionContext from a planning payload, which is layered cluster, then factory, then product line
 * and product, and pass the actions through the validator and the filter service. Execution first
 * re-checks that the action is in the filtered list for the caller's context. It then turns each
 * {placeholder} in the comment-stripped SQL into a numbered SQL parameter, runs the query and
 * writes a log entry.
 */
using FluentValidation;
using FluentValidation.Results;
using Newtonsoft.Json;
using RENLAREL.Exceptions;
using RENLAREL.Extensions;
using RENLAREL.Models;
using RENLAREL.Models.Planning;
using RENLAREL.Models.Planning.PDT;
using RENLAREL.Models.Planning.ProductLine;
using RENLAREL.Services.Planning;
using RENLAREL.Services.Planning.PDT;
using RENLAREL.Validators;
using System.Linq;
using System.Text.RegularExpressions;
using Action = RENLAREL.Models.Action;

namespace RENLAREL.Services
{
    public class ActionService : IActionService
    {
        /// <summary>
        /// Runs the stored procedures and raw SQL for every read, write, schema probe and log entry
        /// in this class.
        /// </summary>
        private readonly IClusterConnector _clusterConnector;
        /// <summary>
        /// Strips comments from SQL before placeholders are searched for, so braces inside comments
        /// never become parameters.
        /// </summary>
        private readonly IMsSqlService _msSqlService;
        private readonly IFactoryService _factoryService;
        private readonly IProductLineService _productLineService;
        private readonly IProductService _productService;
        /// <summary>
        /// Decides which actions apply to a context; used both for the action list and for per-cell
        /// checks in VerifyCells.
        /// </summary>
        private readonly IActionFilterService _actionFilterService;
        private readonly IUserService _userService;

        public ActionService(
            IClusterConnector clusterConnector,
            IMsSqlService msSqlService,
            IFactoryService factoryService,
            IProductLineService productLineService,
            IProductService productService,
            IActionFilterService actionFilterService,
            IUserService userService)
        {
            _clusterConnector = clusterConnector;
            _msSqlService = msSqlService;
            _factoryService = factoryService;
            _productLineService = productLineService;
            _productService = productService;
            _actionFilterService = actionFilterService;
            _userService = userService;
        }

        public async Task<GetStoredProcedureResult<IReadOnlyCollection<Action>>> GetActions(
            ConnectionCredentials connectionCredentials)
        {
            // Each call reloads the whole action set from the database; GetAction builds on this
            // and filters the result in memory.
            var actionsResult = await _clusterConnector.GetCollection<Action>(
                connectionCredentials,
                "system.spGET_Actions",
                new { });

            return CheckActionsCompatibility(actionsResult);
        }

        public async Task<GetStoredProcedureResult<IReadOnlyCollection<SelectableAction>>> FetchActionList(
            ConnectionCredentials connectionCredentials,
            ActionContextPayload payload)
        {
            // The order matters: context and rights are gathered first, then every action gets a
            // ValidationState, and only then does the filter service see the actions together with
            // both rights.
            var actions = await GetActions(connectionCredentials);
            var context = await GetActionContext(connectionCredentials, payload);

            // The payload must not be null here even though GetActionContext accepts null, because
            // HasObjectWriteRights reads its Level directly.
            var hasObjectWriteRights = await HasObjectWriteRights(connectionCredentials, payload);

            actions = await ValidateActions(actions);
            actions = await FilterActions(connectionCredentials, actions, context, hasObjectWriteRights);

            // Label joins id and name, so an action with ActionID "A1" and Name "Export" shows as
            // "A1 - Export".
            var selectableActionList = actions.Data.Select(action => new SelectableAction()
            {
                Id = action.ActionID,
                Name = action.Name,
                Label = $"{action.ActionID} - {action.Name}",
                Description = action.Description!,
                ReloadDetailsAfterAction = action.ReloadDetailsAfterAction,
                ReloadTreeAfterAction = action.ReloadTreeAfterAction,
                SaveAfterAction = action.SaveAfterAction
            }).ToList();

            if (selectableActionList.Count == 0)
            {
                // When nothing survives filtering, a single entry carrying only a label key is
                // returned, so callers never get an empty list. This entry has no Id, so
                // VerifyPermissionsToAction cannot match it against a real action id.
                selectableActionList.Add(new SelectableAction { Label = "Actions.NoActionsLabel" });
            }

            return new GetStoredProcedureResult<IReadOnlyCollection<SelectableAction>>(
                actions.StatusCode,
                actions.Operation,
                actions.Message,
                selectableActionList);
        }

        public async Task<GetStoredProcedureResult<ExecuteActionData>> GetActionData(
            ConnectionCredentials connectionCredentials,
            ExecuteActionModel executeActionModel)
        {
            // GetAction runs even when the model already carries an Action. An unknown ActionId
            // therefore still throws, and the returned status always comes from the database
            // lookup.
            var actionResult = await GetAction(connectionCredentials, executeActionModel.ActionId);

            // An Action supplied in the model, such as an unsaved edit, wins over the stored one
            // when the flags below are derived.
            var action = executeActionModel.Action ?? actionResult.Data;

            var executeActionData = new ExecuteActionData
            {
                Id = action.ActionID,
                Name = action.Name,
                IsListSqlDefined = !string.IsNullOrWhiteSpace(action.ListSQL),
                IsActionSqlDefined = !string.IsNullOrWhiteSpace(action.ActionSQL),
                IsApplyValueDefined = !string.IsNullOrWhiteSpace(action.ApplyFromField),
                ApplyFromField = action.ApplyFromField,
                LayoutOptions = action.LayoutOptions?.ToList() ?? new List<LayoutOption>(),
                ReloadListAfterChangingFilter = action.ReloadListAfterChangingFilter,
                UseCellValueAsFilter = action.SetCellValueAsFilter
            };

            return new GetStoredProcedureResult<ExecuteActionData>(
                actionResult.StatusCode,
                actionResult.Operation,
                actionResult.Message,
                executeActionData);
        }

        public bool IsListSqlValid(ConnectionCredentials connectionCredentials, Action action)
        {
            // A list query counts as valid only when, after comments are removed, it holds no
            // {...} placeholder. Such a query can then run without any action context.
            var result = ScriptContainsPlaceholders(action.ListSQL);

            return !result;
        }

        public async Task<GetStoredProcedureResult<IReadOnlyCollection<ActionLogEntry>>> GetActionExecutionLogs(
            ConnectionCredentials connectionCredentials)
        {
            var result = await _clusterConnector.GetCollection<ActionLogEntry>(
                connectionCredentials,
                "system.spGET_ActionLog",
                new { });

            return result;
        }
        private GetStoredProcedureResult<IReadOnlyCollection<Action>> CheckActionsCompatibility(
            GetStoredProcedureResult<IReadOnlyCollection<Action>> actions)
        {
            // Mutates the Action objects inside the result and returns the same result instance
            // rather than a copy.
            foreach (var action in actions.Data)
            {
                ReplaceValueInCondition(action);
            }

            return actions;
        }

        /// <summary>
        /// Invalid actions are not removed here; each one only gets a ValidationState with the
        /// validator's combined message, and the filtering is left to later steps.
        /// </summary>
        public async Task<GetStoredProcedureResult<IReadOnlyCollection<Action>>> ValidateActions(
            GetStoredProcedureResult<IReadOnlyCollection<Action>> actions)
        {
            var validator = new ActionValidator();

            foreach (var action in actions.Data)
            {
                var validationResult = await validator.ValidateAsync(action);
                action.ValidationState = new ValidationState
                {
                    IsValid = validationResult.IsValid,
                    ErrorMessage = validationResult.GetFullMessage()
                };
            }

            return actions;
        }

        public async Task<ExecuteSqlCommandResult> PostAction(ConnectionCredentials connectionCredentials,
            Action action)
        {
            // A null ActionID is sent as "*", the same marker ImportActionsFromJson forces on
            // every imported action.
            var result = await _clusterConnector.ExecuteAsync(connectionCredentials,
                "system.spPOST_Action",
                new
                {
                    id = action.ActionID ?? "*",
                    orderIndex = action.OrderIndex,
                    active = action.Active,
                    name = action.Name,
                    description = action.Description,
                    requiresClusterWriteRights = action.RequiresClusterWriteRights,
                    requiresWriteRights = action.RequiresWriteRights,
                    condition = action.Condition,
                    listSql = action.ListSQL,
                    listLayout = action.ListLayout,
                    setCellValueAsFilter = action.SetCellValueAsFilter,
                    reloadFilterAfterChange = action.ReloadListAfterChangingFilter,
                    actionSql = action.ActionSQL,
                    applyFromField = action.ApplyFromField ?? string.Empty,
                    saveBeforeAction = action.SaveBeforeAction,
                    saveAfterAction = action.SaveAfterAction,
                    reloadTreeAfterAction = action.ReloadTreeAfterAction,
                    reloadDetailsAfterAction = action.ReloadDetailsAfterAction
                },
                new SqlCommandOutputParams[1]);

            return result;
        }

        public async Task<ExecuteSqlCommandResult> CopyAction(
            ConnectionCredentials connectionCredentials,
            CopyActionModel model)
        {
            var result = await _clusterConnector.ExecuteAsync(
                connectionCredentials,
                "system.spCOPY_Action",
                new
                {
                    sourceActionID = model.SourceActionID,
                    actionID = model.TargetActionID ?? "*"
                },
                null);

            return result;
        }

        public async Task<IReadOnlyCollection<ExecuteSqlCommandResult>> DeleteActions(
            ConnectionCredentials connectionCredentials,
            IReadOnlyCollection<string> actionIds)
        {
            // Deletes run one at a time in input order, and there is one result per id, duplicates
            // included. An empty input gives an empty list, and if a call throws, the ids after it
            // are not attempted.
            List<ExecuteSqlCommandResult> executionResults = [];

            foreach (var actionId in actionIds)
            {
                executionResults.Add(await DeleteAction(connectionCredentials, actionId));
            }

            return executionResults;
        }

        public async Task<IReadOnlyCollection<ExecuteSqlCommandResult>> ExecuteAction(
            ConnectionCredentials connectionCredentials,
            ExecuteActionModel executeActionModel)
        {
            // The permission check rebuilds the filtered action list for the same context. An
            // action that exists but is hidden for this context or these rights is rejected before
            // any SQL runs.
            await VerifyPermissionsToAction(
                connectionCredentials,
                executeActionModel.ActionId,
                executeActionModel.ContextPayload);

            var action = await GetAction(connectionCredentials, executeActionModel.ActionId).ToData();
            var context = await GetActionContext(connectionCredentials, executeActionModel.ContextPayload);

            var sqlWithoutComments = _msSqlService.RemoveCommentsFromSqlScript(action.ActionSQL);
            var parameters = new Dictionary<string, object>();
            // Row data is substituted first and the context second, and both passes share one
            // parameters dictionary. Parameter names therefore keep counting up, for example
            // @placeholder0 from the row and @placeholder1 from the context. A {placeholder} not
            // found in the row stays in the text for the context pass.
            var sqlSelectedRow = ReplacePlaceholdersWithSelectedRowData(sqlWithoutComments!, executeActionModel.Data, parameters);
            var sqlCommand = ReplacePlaceholdersWithContextData(sqlSelectedRow, context.ToDictionary(), parameters: parameters);

            var executionResult = await _clusterConnector.ExecuteNonQueryAsync(connectionCredentials, sqlCommand, parameters: parameters);
            // The log entry is written only after execution returns and records the final SQL
            // text, which holds parameter names rather than their values.
            await PostActionLogEntry(connectionCredentials, action.ActionID!, "ACTION", context, sqlCommand);

            return executionResult;
        }

        public async Task<IReadOnlyCollection<ExecuteSqlCommandResult>> ImportActionsFromJson(
            ConnectionCredentials connectionCredentials,
            ImportActionModel importActionModel)
        {
            ArgumentNullException.ThrowIfNull(importActionModel);

            var executionResults = new List<ExecuteSqlCommandResult>();

            if (importActionModel.Actions == null)
            {
                throw new RenlarelException("Actions.Errors.InvalidImportFileFormatError.InvalidFileStructureMessage");
            }

            foreach (var importAction in importActionModel.Actions)
            {
                // Every imported action is stored under the "*" id, so ids in the import file are
                // never kept.
                importAction.ActionID = "*";
                var executionResult = await PostAction(connectionCredentials, importAction);
                executionResults.Add(executionResult);
            }

            return executionResults;
        }

        public async Task<GetStoredProcedureResult<DataSet>> ExecuteListSql(
            ConnectionCredentials connectionCredentials,
            ExecuteActionModel executeActionModel,
            bool loggingEnabled)
        {
            // An Action carried in the model is used as is and skips the database lookup, which
            // allows an edited but unsaved list query to be previewed.
            var action = executeActionModel.Action ??
                         await GetAction(connectionCredentials, executeActionModel.ActionId).ToData();
            var context = await GetActionContext(connectionCredentials, executeActionModel.ContextPayload);

            var sqlWithoutComments = _msSqlService.RemoveCommentsFromSqlScript(action.ListSQL);
            var parameters = new Dictionary<string, object>();
            var sqlCommand = ReplacePlaceholdersWithContextData(sqlWithoutComments!, context.ToDictionary(), parameters: parameters);
            var result = await _clusterConnector.GetDataSets(connectionCredentials, sqlCommand, parameters: parameters);

            if (loggingEnabled)
            {
                await PostActionLogEntry(connectionCredentials, action.ActionID!, "LIST", context, sqlCommand);
            }

            // Only the last DataSet returned by the script is passed on; if there is none, the
            // data is null.
            return new GetStoredProcedureResult<DataSet>(result.StatusCode,
                result.Operation, result.Message, result.Data?.LastOrDefault());
        }

        public async Task<GetStoredProcedureResult<IReadOnlyCollection<LayoutOption>>> FetchFieldList(
            ConnectionCredentials connectionCredentials,
            Action action)
        {
            var fieldList = new List<LayoutOption>();

            var sqlWithoutComments = _msSqlService.RemoveCommentsFromSqlScript(action.ListSQL);
            // Because a default value is given, every placeholder is replaced with that text
            // directly and no parameters are built. The schema can then be read without any
            // context.
            var actionSqlCommand = ReplacePlaceholdersWithContextData(sqlWithoutComments!,
                new Dictionary<string, object>(), "");

            var resultSchema = await _clusterConnector.GetSqlScriptResultSchemas(connectionCredentials, actionSqlCommand);

            // The last result schema is taken, matching ExecuteListSql, which shows the last
            // result set. Columns keep the schema's key order.
            var schema = resultSchema.Data.Last();
            var keys = schema.Keys.ToList();
            // Each column becomes a left-aligned, full-width option with no format string; only
            // its data type is derived, through GetDataFormat.
            fieldList.AddRange(keys.Select(key => new LayoutOption
            {
                Alignment = "left",
                DataFormat = "",
                DataType = GetDataFormat(schema[key]),
                FieldName = key,
                Width = "100%"
            }));

            return new GetStoredProcedureResult<IReadOnlyCollection<LayoutOption>>(
                resultSchema.StatusCode,
                resultSchema.Operation, resultSchema.Message, fieldList.AsReadOnly());
        }

        public async Task<GetStoredProcedureResult<IReadOnlyCollection<LayoutOption>>> GetFieldList(
            ConnectionCredentials connectionCredentials,
            string actionId)
        {
            var action = await GetAction(connectionCredentials, actionId).ToData();
            var fieldListResult = await FetchFieldList(connectionCredentials, action);

            return fieldListResult;
        }

        public async Task<IReadOnlyCollection<string>> FetchFieldNames(ConnectionCredentials connectionCredentials,
            Action action)
        {
            var sqlWithoutComments = _msSqlService.RemoveCommentsFromSqlScript(action.ListSQL);

            // Same substitution as FetchFieldList, so only the column names of the list query's
            // last result set are returned.
            var actionSqlCommand = ReplacePlaceholdersWithContextData(sqlWithoutComments!,
                new Dictionary<string, object>(), "");

            var resultSchema = await _clusterConnector.GetSqlScriptResultSchemas(connectionCredentials, actionSqlCommand)
                .ToData();

            var schema = resultSchema.Last();

            var result = schema
                .Keys
                .ToArray();

            return result;
        }

        public async Task<IReadOnlyCollection<PDTChangedCell>> VerifyCells(ConnectionCredentials connectionCredentials,
            VerifyPDTAction verifyAction)
        {
            var cells = new List<PDTChangedCell>();
            var action = await GetAction(connectionCredentials, verifyAction.ActionId).ToData();
            // The context is built once from the first payload. With no payloads it is an empty
            // ActionContext, the loop does not run and an empty list comes back.
            var actionContext = await GetActionContext(connectionCredentials,
                verifyAction.Payloads.FirstOrDefault());

            foreach (var actionPayload in verifyAction.Payloads)
            {
                // The same context object is reused for every cell, and only these four per-cell
                // fields are overwritten before each filter check. Each payload must carry an
                // ActionMetadataContext.
                actionContext.TimeID = actionPayload.ActionMetadataContext!.TimeID;
                actionContext.ValueSeriesName = actionPayload.ActionMetadataContext.ValueSeriesName;
                actionContext.ValueSeriesID = actionPayload.ActionMetadataContext.ValueSeriesID;
                actionContext.CurrentValue = actionPayload.ActionMetadataContext.CurrentValue;

                var isValid = _actionFilterService.CheckActionFilter(action, actionContext);

                if (isValid)
                {
                    // Cells that pass the action's filter are returned in payload order.
                    cells.Add(actionPayload.PDTCell);
                }
            }

            return cells;
        }

        private async Task<ExecuteSqlCommandResult> PostActionLogEntry(ConnectionCredentials connectionCredentials,
            string actionId,
            string executionType,
            ActionContext context,
            string sqlCommand)
        {
            var result = await PostActionExecutionLog(
                connectionCredentials,
                new ActionLogEntry
                {
                    ActionID = actionId,
                    ExecutionSQL = sqlCommand,
                    ExecutionType = executionType,
                    ExecutionUser = connectionCredentials.Username,
                    StartLocation = JsonConvert.SerializeObject(context, Formatting.Indented, new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        DefaultValueHandling = DefaultValueHandling.Ignore
                    })
                });
            return result;
        }

        private async Task<ExecuteSqlCommandResult> PostActionExecutionLog(
            ConnectionCredentials connectionCredentials,
            ActionLogEntry actionLogEntry)
        {
            var result = await _clusterConnector.ExecuteAsync(connectionCredentials,
                "system.spPOST_ActionLog",
                new
                {
                    actionExecutionUser = actionLogEntry.ExecutionUser,
                    actionID = actionLogEntry.ActionID,
                    actionStartLocation = actionLogEntry.StartLocation,
                    actionExecutionType = actionLogEntry.ExecutionType,
                    actionExecutionSQL = actionLogEntry.ExecutionSQL
                },
                null);

            return result;
        }

        /// <summary>
        /// Maps a CLR column type to a layout data type. DateTime gives "date", the eleven listed
        /// numeric types give "number", and everything else gives "string", including nullable
        /// wrappers such as int?, which do not equal their underlying type.
        /// </summary>
        private static string GetDataFormat(Type dataType)
        {
            if (dataType == typeof(DateTime))
            {
                return "date";
            }

            var numericTypes = new List<Type>
            {
                typeof(byte),
                typeof(sbyte),
                typeof(short),
                typeof(ushort),
                typeof(int),
                typeof(uint),
                typeof(long),
                typeof(ulong),
                typeof(float),
                typeof(double),
                typeof(decimal)
            };

            return numericTypes.Contains(dataType) ? "number" : "string";
        }

        /// <summary>
        /// Replaces the shortcodes, whereas the data is taken from the actionContext-object (as <paramref name="parameters"/>).
        /// </summary>
        private static string ReplacePlaceholdersWithContextData(string? sqlCommand,
            IDictionary<string, object?>? placeholders,
            string? defaultValue = null,
            IDictionary<string, object>? parameters = null)
        {
            // The lazy pattern matches the shortest {...} span, so "{A} and {B}" gives two
            // matches, not one spanning both.
            const string regexRule = @"\{.*?\}";

            // Keys are upper-cased so that placeholder lookup ignores case. Two keys differing
            // only in case make ToDictionary throw an ArgumentException.
            var placeholdersToProcess = placeholders?.ToDictionary(
                kvp => kvp.Key.ToUpperInvariant(),
                kvp => kvp.Value) ?? new Dictionary<string, object?>();

            // Matches are collected from the text before any replacement. Each iteration replaces
            // the first remaining occurrence of its text, so a placeholder written twice is
            // handled by two matches in turn.
            foreach (Match match in Regex.Matches(sqlCommand!, regexRule))
            {
                // Strips the braces from the upper-cased match: "{FactoryID}" gives the lookup key
                // "FACTORYID".
                var shortCode = match.ToString().ToUpperInvariant()
                    .Remove(match.Length - 1)
                    .Remove(0, 1);

                if (defaultValue != null)
                {
                    // With a default value, all occurrences of this text are replaced in one call
                    // and no parameter is created; later matches of the same text then find
                    // nothing left to replace.
                    sqlCommand = sqlCommand!.Replace(match.ToString(), defaultValue, StringComparison.OrdinalIgnoreCase);
                    continue;
                }

                var placeholderValue = placeholdersToProcess.TryGetValue(shortCode, out var value)
                    ? value?.ToString() ?? null : null;

                // A missing key and a null value both become an empty-string parameter, so no
                // {placeholder} survives this pass.
                placeholderValue ??= string.Empty;

                sqlCommand = ReplacePlaceholderWithParameter(sqlCommand!, match.ToString(), placeholderValue, parameters!);
            }

            return sqlCommand!;
        }

        private static string? ReplacePlaceholdersWithSelectedRowData(
            string? sqlCommand,
            IDictionary<string, object?>? placeholders,
            IDictionary<string, object> parameters)
        {
            const string regexRule = @"\{.*?\}";

            var placeholdersToProcess = placeholders?.ToDictionary(
                kvp => kvp.Key.ToUpperInvariant(),
                kvp => kvp.Value) ?? new Dictionary<string, object?>();

            foreach (Match match in Regex.Matches(sqlCommand!, regexRule))
            {
                var key = match.ToString().ToUpperInvariant()
                    .Remove(match.Length - 1)
                    .Remove(0, 1);
                // A "LIST_" prefix is dropped before lookup, so "{LIST_Name}" reads the row's
                // "Name" column. Keys without the prefix are looked up as they are.
                var shortCode = key
                    .ToUpperInvariant().StartsWith("LIST_", StringComparison.OrdinalIgnoreCase)
                    ? key.Substring("LIST_".Length) : key;

                var placeholderValue = placeholdersToProcess.TryGetValue(shortCode, out var value)
                    ? value : null;

                if (placeholderValue == null)
                {
                    // Unresolved placeholders are kept in the text on purpose, so that the
                    // following context pass can fill them.
                    continue;
                }

                sqlCommand = ReplacePlaceholderWithParameter(sqlCommand!, match.ToString(), placeholderValue.ToString()!, parameters);
            }

            return sqlCommand;
        }

        /// <summary>
        /// Replaces the first occurrence of <paramref name="placeholder"/> with a new parameter of <paramref name="value"/>,
        /// which is concatenated into the string literal that the placeholder stands in.
        /// </summary>
        private static string ReplacePlaceholderWithParameter(string sqlCommand, string placeholder, string value,
            IDictionary<string, object> parameters)
        {
            // The placeholder is found ignoring case, and only its first occurrence is replaced.
            var index = sqlCommand.IndexOf(placeholder, StringComparison.OrdinalIgnoreCase);
            // The name comes from the current parameter count, so it stays unique while this
            // method is the only one adding entries.
            var name = "@placeholder" + parameters.Count;
            parameters[name] = value;
            // An odd number of apostrophes before the placeholder means it sits inside a string
            // literal; doubled quotes used for escaping add two and keep the parity. For example,
            // in "WHERE F = '{X}'" one quote comes before, so the literal is split and the result
            // becomes "WHERE F = '' + @placeholder0 + ''".
            var isInLiteral = sqlCommand.Take(index).Count(c => c == '\'') % 2 == 1;

            return sqlCommand.Remove(index, placeholder.Length).Insert(index, isInLiteral ? $"' + {name} + '" : name);
        }

        private async Task<ExecuteSqlCommandResult> DeleteAction(ConnectionCredentials connectionCredentials,
            string actionId)
        {
            var result = await _clusterConnector.ExecuteAsync(connectionCredentials,
                "system.spDELETE_Action",
                new { actionId },
                null);
            return result;
        }

        private bool ScriptContainsPlaceholders(string? script)
        {
            var regex = @"\{.*?\}";
            var sqlWithoutComments = _msSqlService.RemoveCommentsFromSqlScript(script);
            return Regex.IsMatch(sqlWithoutComments!, regex);
        }

        private async Task<ActionContext> GetActionContext(
            ConnectionCredentials connectionCredentials,
            ActionContextPayload? actionContextPayload)
        {
            if (actionContextPayload == null)
            {
                return new ActionContext();
            }

            var actionContext = await GetClusterContext(connectionCredentials, actionContextPayload);

            // Level decides how deep the context goes. "Cluster" stops after the factory lookup;
            // "Factory" also adds the product line; any other level, including "Product" and
            // "ProductLine", adds product line, global attribute and product data.
            if (actionContextPayload.Level == "Cluster")
            {
                return actionContext;
            }

            actionContext = await GetFactoryContext(connectionCredentials, actionContext, actionContextPayload);

            if (actionContextPayload.Level == "Factory")
            {
                return actionContext;
            }

            actionContext = await GetProductLineContext(connectionCredentials, actionContext, actionContextPayload);

            return actionContext;
        }

        private async Task<GetStoredProcedureResult<IReadOnlyCollection<Action>>> FilterActions(
            ConnectionCredentials connectionCredentials,
            GetStoredProcedureResult<IReadOnlyCollection<Action>> actions,
            ActionContext context,
            bool hasObjectWriteRights)
        {
            // Cluster write rights are asked for separately, so the filter service gets both the
            // cluster right and the right on the selected object.
            var hasClusterWriteRight = await _userService.HasClusterWriteRight(connectionCredentials);
            var filteredActions =
                _actionFilterService.FilterActions(context, actions.Data, hasClusterWriteRight, hasObjectWriteRights)
                    .ToList();

            // The filtered list replaces the data of the same result object, which keeps its
            // status and message.
            actions.SetData(filteredActions);
            return actions;
        }

        private async Task<bool> HasObjectWriteRights(ConnectionCredentials connectionCredentials,
            ActionContextPayload? actionContextPayload)
        {
            // Object rights count only when the looked-up object's Right equals "WRITE" ignoring
            // case. A missing object, a null Right or an unknown level all give false.
            return actionContextPayload!.Level switch
            {
                nameof(PlanningState.Factory) => (await _factoryService
                    .GetFactory(
                        connectionCredentials,
                        actionContextPayload!.PlanningContext.Factory!).ToData())?.Right?.ToUpperInvariant() ==
                    "WRITE",
                nameof(PlanningState.ProductLine) => (await _productLineService
                    .GetProductLine(
                        connectionCredentials,
                        actionContextPayload!.PlanningContext.Factory!,
                        actionContextPayload!.PlanningContext.ProductLine!).ToData())?.Right?.ToUpperInvariant() ==
                    "WRITE",
                nameof(PlanningState.Product) => (await _productService
                    .GetProduct(
                        connectionCredentials,
                        actionContextPayload!.PlanningContext).ToData())?.Right?.ToUpperInvariant() ==
                    "WRITE",
                nameof(PlanningState.Cluster) => await _userService.HasClusterWriteRight(connectionCredentials),
                _ => false
            };
        }

        private async Task<GetStoredProcedureResult<Action>> GetAction(
            ConnectionCredentials connectionCredentials,
            string actionId)
        {
            // Reloads every action and picks the one whose ActionID matches exactly, with
            // case-sensitive string equality. The list call's status travels with the single
            // action.
            var getActionsResult = await GetActions(connectionCredentials);
            var actions = getActionsResult.Data;
            var action = actions.FirstOrDefault(a => a.ActionID == actionId);

            if (action == null)
            {
                throw new RenlarelException("Actions.Errors.ActionNotFoundError");
            }

            return new GetStoredProcedureResult<Action>(getActionsResult.StatusCode,
                getActionsResult.Operation,
                getActionsResult.Message, action);
        }

        private async Task<ActionContext> GetClusterContext(
            ConnectionCredentials connectionCredentials,
            ActionContextPayload actionContextPayload)
        {
            // The factory id comes from the planning context, or else from the metadata, or else
            // an empty string. A lookup that yields null leaves FactoryID and FactoryName null.
            var factory = await _factoryService
                .GetFactory(
                    connectionCredentials,
                    actionContextPayload.PlanningContext.Factory ??
                    actionContextPayload.ActionMetadataContext?.FactoryID ?? "").ToData();

            return new ActionContext
            {
                Area = actionContextPayload.Area,
                Level = actionContextPayload.Level,
                CurrentValue = actionContextPayload.ActionMetadataContext?.CurrentValue,
                Username = connectionCredentials.Username,
                SearchString = actionContextPayload.ActionMetadataContext?.SearchString ?? "",
                FactoryID = factory?.FactoryID,
                FactoryName = factory?.NameShort
            };
        }

        private async Task<ActionContext> GetFactoryContext(
            ConnectionCredentials connectionCredentials,
            ActionContext actionContext,
            ActionContextPayload actionContextPayload)
        {
            // Despite the factory level, this step looks up the product line, using the planning
            // factory and a product line id taken from the planning context or the metadata.
            var productLine = await _productLineService
                .GetProductLine(
                    connectionCredentials,
                    actionContextPayload.PlanningContext.Factory,
                    actionContextPayload.PlanningContext.ProductLine ??
                    actionContextPayload.ActionMetadataContext?.ProductLineID ?? "").ToData();

            actionContext.ProductLineID = productLine?.ProductLineID;
            actionContext.ProductLineName = productLine?.NameShort;
            return actionContext;
        }

        private async Task<ActionContext> GetProductLineContext(
            ConnectionCredentials connectionCredentials,
            ActionContext actionContext,
            ActionContextPayload actionContextPayload)
        {
            // Metadata is required from this level down; the global attribute name and number are
            // copied from it before the product is resolved.
            actionContext.GlobalAttributeName = actionContextPayload.ActionMetadataContext!.GlobalAttributeName;
            actionContext.GlobalAttributeNumber = actionContextPayload.ActionMetadataContext.GlobalAttributeNumber;
            actionContext = await GetProductContext(connectionCredentials, actionContext, actionContextPayload);
            return actionContext;
        }

        private async Task<ActionContext> GetProductContext(
            ConnectionCredentials connectionCredentials,
            ActionContext actionContext,
            ActionContextPayload actionContextPayload)
        {
            // A separate PlanningContext is built so that the product id can fall back to the
            // metadata's ProductID without changing the payload.
            var planningContext = new PlanningContext
            {
                Server = actionContextPayload.PlanningContext.Server,
                Cluster = actionContextPayload.PlanningContext.Cluster,
                ClusterMode = actionContextPayload.PlanningContext.ClusterMode,
                Factory = actionContextPayload.PlanningContext.Factory,
                ProductLine = actionContextPayload.PlanningContext.ProductLine,
                Product = actionContextPayload.PlanningContext.Product ??
                          actionContextPayload.ActionMetadataContext!.ProductID ?? ""
            };
            var product = await _productService.GetProduct(connectionCredentials, planningContext).ToData();

            if (product == null)
            {
                // When no product is found, the context is returned without product, template,
                // value series, time or global attribute fields.
                return actionContext;
            }

            actionContext.ProductID = product.ProductID;
            actionContext.ProductName = product.NameShort;
            actionContext.Template = product.Template;
            actionContext.ValueSeriesID = actionContextPayload.ActionMetadataContext!.ValueSeriesID;
            actionContext.ValueSeriesName = actionContextPayload.ActionMetadataContext!.ValueSeriesName;
            actionContext.TimeID = actionContextPayload.ActionMetadataContext!.TimeID;

            actionContext = FillGlobalAttributesInActionContext(actionContext, product);
            return actionContext;
        }

        private static ActionContext FillGlobalAttributesInActionContext(ActionContext actionContext, Product product)
        {
            // Copies all twenty-five product global attributes one to one into the same context
            // instance.
            actionContext.GlobalAttribute1 = product.GlobalAttribute1;
            actionContext.GlobalAttribute2 = product.GlobalAttribute2;
            actionContext.GlobalAttribute3 = product.GlobalAttribute3;
            actionContext.GlobalAttribute4 = product.GlobalAttribute4;
            actionContext.GlobalAttribute5 = product.GlobalAttribute5;
            actionContext.GlobalAttribute6 = product.GlobalAttribute6;
            actionContext.GlobalAttribute7 = product.GlobalAttribute7;
            actionContext.GlobalAttribute8 = product.GlobalAttribute8;
            actionContext.GlobalAttribute9 = product.GlobalAttribute9;
            actionContext.GlobalAttribute10 = product.GlobalAttribute10;
            actionContext.GlobalAttribute11 = product.GlobalAttribute11;
            actionContext.GlobalAttribute12 = product.GlobalAttribute12;
            actionContext.GlobalAttribute13 = product.GlobalAttribute13;
            actionContext.GlobalAttribute14 = product.GlobalAttribute14;
            actionContext.GlobalAttribute15 = product.GlobalAttribute15;
            actionContext.GlobalAttribute16 = product.GlobalAttribute16;
            actionContext.GlobalAttribute17 = product.GlobalAttribute17;
            actionContext.GlobalAttribute18 = product.GlobalAttribute18;
            actionContext.GlobalAttribute19 = product.GlobalAttribute19;
            actionContext.GlobalAttribute20 = product.GlobalAttribute20;
            actionContext.GlobalAttribute21 = product.GlobalAttribute21;
            actionContext.GlobalAttribute22 = product.GlobalAttribute22;
            actionContext.GlobalAttribute23 = product.GlobalAttribute23;
            actionContext.GlobalAttribute24 = product.GlobalAttribute24;
            actionContext.GlobalAttribute25 = product.GlobalAttribute25;
            return actionContext;
        }

        private async Task VerifyPermissionsToAction(
            ConnectionCredentials connectionCredentials,
            string actionId,
            ActionContextPayload? actionContextPayload)
        {
            var result = await FetchActionList(connectionCredentials, actionContextPayload!);

            // Any status other than 200 from the list lookup is reported as action not found,
            // before membership is checked.
            if (result.StatusCode != 200)
            {
                throw new RenlarelException("Actions.Error.ActionNotFoundError");
            }

            var availableActions = result.Data;
            // Ids are compared with exact string equality against the filtered, selectable list.
            var isValid = availableActions.Any(a => a.Id == actionId);

            if (!isValid)
            {
                throw new RenlarelException("Actions.Error.ActionPermissionError");
            }
        }

        private static void ReplaceValueInCondition(Action action)
        {
            // Rewrites condition keys so that ["Value" refers to ["CurrentValue" and ["Product" to
            // ["ProductName", which are the ActionContext property names filled by this class.
            // Matching is ordinal and case-sensitive, and the opening quote keeps keys such as
            // ["ProductID" unchanged.
            action.Condition = action.Condition
                .Replace("[\"Value\"",
                    "[\"CurrentValue\"", StringComparison.Ordinal)
                .Replace("[\"Product\"",
                    "[\"ProductName\"", StringComparison.Ordinal);
        }
    }
}
