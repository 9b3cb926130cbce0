/*
 * Reads and writes planning tabs and their layouts through named stored procedures on the cluster
 * connector, and loads tab data either from a named data source or from the tab's own SQL text.
 * Context filters that are null are sent as empty strings, so each procedure gets every parameter
 * it expects. For the "SQL command" data source, {Username}, {FactoryID} and {ProductLineID}
 * placeholders in the tab's SQL are replaced before the query runs. When a public layout is saved,
 * the sync methods load the tab's other layouts, merge calculated fields or conditional formatting
 * from the saved layout into each one, and post each back through PostTabLayout.
 */
using System.Dynamic;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RENLAREL.Exceptions;
using RENLAREL.Extensions;
using RENLAREL.Models;
using RENLAREL.Models.Planning;
using RENLAREL.Services.Parameters;
namespace RENLAREL.Services.Planning;

public class TabService : ITabService
{
    private readonly IClusterConnector _clusterConnector;
    private readonly IParametersService _parametersService;

    /// <summary>
    /// Identity given to the layout built by GetDefaultTabLayout; because the ID is fixed, every
    /// default layout posted for any tab carries the ID "1".
    /// </summary>
    private const string DefaultTabLayoutId = "1";
    private const string DefaultTabLayoutName = "Default layout";

    /// <summary>
    /// Datasource value that makes GetTabData and GetTabColumnNames run the tab's SQL text instead
    /// of calling a named object; the check uses string ==, so it is exact and case-sensitive.
    /// </summary>
    private const string SqlCommandDataSourceName = "SQL command";
    public TabService(IClusterConnector clusterConnector, IParametersService parametersService)
    {
        _clusterConnector = clusterConnector;
        _parametersService = parametersService;
    }

    /// <summary>
    /// Tabs are returned in ascending OrderIndex, sorted in code after the procedure returns,
    /// through an OrderBy extension chained on the pending result.
    /// </summary>
    public async Task<GetStoredProcedureResult<IReadOnlyCollection<Tab>>> GetTabs(ConnectionCredentials connectionCredentials, PlanningContext context)
    {
        var parameters = new
        {
            Factory = context.Factory ?? string.Empty,
            ProductLine = context.ProductLine ?? string.Empty,
            Product = context.Product ?? string.Empty,
        };

        var result = await _clusterConnector
            .GetCollection<Tab>(connectionCredentials, "planning.spGET_Tabs", parameters)
            .OrderBy(tab => tab.OrderIndex);
        return result;
    }

    /// <summary>
    /// Fetches the whole ordered tab list on every call and picks the first tab whose TabID equals
    /// tabID exactly; gives the default (null) when none matches.
    /// </summary>
    public async Task<Tab> GetTab(ConnectionCredentials connectionCredentials, PlanningContext context, string tabID)
    {
        var result = await GetTabs(connectionCredentials, context).FirstOrDefault(v => v.TabID == tabID);
        return result;
    }

    /// <summary>
    /// Unlike GetTabs, no Product value is sent; TabID and ReturnAllLayouts are passed unchanged,
    /// including null.
    /// </summary>
    public async Task<GetStoredProcedureResult<IReadOnlyCollection<TabLayout>>> GetTabLayouts(ConnectionCredentials connectionCredentials, GetTabLayoutsModel getTabLayoutModel)
    {
        dynamic parameters = new
        {
            Factory = getTabLayoutModel.Context.Factory ?? string.Empty,
            ProductLine = getTabLayoutModel.Context.ProductLine ?? string.Empty,
            getTabLayoutModel.TabID,
            getTabLayoutModel.ReturnAllLayouts
        };

        var result = await _clusterConnector.GetCollection<TabLayout>(connectionCredentials, "planning.spGET_TabLayouts", parameters);
        return result;
    }

    public async Task<GetStoredProcedureResult<IReadOnlyCollection<IDictionary<string, object>>>> GetTabData(
        ConnectionCredentials connectionCredentials, GetTabDataModel model)
    {
        // ExpandoObject lets each filter become a parameter only when it has a value, so empty or
        // null filters are left out instead of being sent as empty strings.
        dynamic parameters = new ExpandoObject();

        // With a null model every filter is skipped, and the Datasource check below falls through
        // to GetDyn with an empty name.
        if (!string.IsNullOrEmpty(model?.Factory))
        {
            parameters.FactoryID = model.Factory;
        }

        if (!string.IsNullOrEmpty(model?.ProductLine))
        {
            parameters.ProductLineID = model.ProductLine;
        }
        
        if (!string.IsNullOrEmpty(model?.Product))
        {
            parameters.ProductID = model.Product;
        }
        
        if (!string.IsNullOrEmpty(model?.ParameterJSON))
        {
            // The raw ParameterJSON is rewritten by the parameters service before it is sent.
            parameters.ParameterJSON = _parametersService.ConvertToParameterJSONString(model.ParameterJSON);
        }

        // Any Datasource other than the exact SQL-command name is treated as the object to call,
        // with the ExpandoObject as its arguments.
        if (model?.Datasource != SqlCommandDataSourceName)
        {
            var result = await _clusterConnector.GetDyn(connectionCredentials, model?.Datasource ?? string.Empty, (ExpandoObject)parameters);
            return result;
        }
        else
        {
            // On this branch the ExpandoObject above is unused; the factory and product line reach
            // the query only through placeholder substitution.
            var sqlCommand = PrepareSqlCommand(connectionCredentials?.Username, model);

            var result = await _clusterConnector.ExecuteQueryAsync(connectionCredentials, sqlCommand);
            return result;
        }
    }

    public async Task<GetStoredProcedureResult<IReadOnlyCollection<EndUserObject>>> GetAvailableDatasources(ConnectionCredentials connectionCredentials, bool showAll)
    {
        // ObjectTYPE is sent as the char 'P' and ShowAll as 1 or 0 rather than a bool.
        dynamic parameters = new
        {
            ObjectTYPE = 'P',
            ShowAll = showAll ? 1 : 0
        };

        var result = await _clusterConnector.GetCollection<EndUserObject>(connectionCredentials, "planning.spGET_EnduserObjects", parameters);
        return result;
    }

    /// <summary>
    /// Sends every tab column as given, including null values and ParameterJSON untouched.
    /// </summary>
    public async Task<ExecuteSqlCommandResult> PostTab(ConnectionCredentials connectionCredentials, Tab tab)
    {
        dynamic parameters = new
        {
            tab.FactoryID,
            tab.ProductLineID,
            tab.ProductID,
            tab.TabID,
            tab.OrderIndex,
            tab.TabName,
            tab.TabHint,
            tab.TabText,
            tab.SQLCommand,
            tab.PresentationCODE,
            tab.Datasource,
            tab.IsVisibleBOOL,
            tab.ParameterJSON
        };

        var result = await _clusterConnector.ExecuteAsync(connectionCredentials, "planning.spPOST_Tab", parameters);
        return result;
    }

    public async Task<ExecuteSqlCommandResult> PostDefaultTabLayout(ConnectionCredentials connectionCredentials, Tab tab, string layoutJson)
    {
        // Wraps the JSON in a public layout with ID "1", order 1 and no owner, so PostTabLayout
        // stores an empty owner.
        var layout = GetDefaultTabLayout(layoutJson);

        var result = await PostTabLayout(connectionCredentials, tab, layout);
        return result;
    }

    public async Task<ExecuteSqlCommandResult> PostTabLayout(ConnectionCredentials connectionCredentials, Tab tab, TabLayout layout)
    {
        // A null LayoutID becomes "*". Public layouts (IsPublicLayout > 0) get an empty owner;
        // otherwise the layout's owner is kept, or the caller's username when that is null.
        // Example: IsPublicLayout 0, LayoutOwner null, username "jdoe" gives LayoutOwner "jdoe".
        dynamic parameters = new
        {
            tab.FactoryID,
            tab.ProductLineID,
            tab.TabID,
            LayoutID = layout.LayoutID ?? "*",
            layout.LayoutName,
            layout.LayoutJSON,
            layout.OrderIndex,
            LayoutOwner = layout.IsPublicLayout > 0 ? string.Empty : layout.LayoutOwner ?? connectionCredentials.Username
        };

        // Unlike the other posts, this call also passes a one-element SqlCommandOutputParams
        // array.
        var result = await _clusterConnector.ExecuteAsync(connectionCredentials, "planning.spPOST_TabLayout", parameters, new SqlCommandOutputParams[1]);
        return result;
    }

    /// <summary>
    /// Same column set as PostTab, but ParameterJSON comes from the argument, with null turned into
    /// an empty string.
    /// </summary>
    public async Task<ExecuteSqlCommandResult> PostTabParameterJSON(ConnectionCredentials connectionCredentials, Tab tab, string parameterJSON)
    {
        dynamic parameters = new
        {
            tab.FactoryID,
            tab.ProductLineID,
            tab.ProductID,
            tab.TabID,
            tab.OrderIndex,
            tab.TabName,
            tab.TabHint,
            tab.TabText,
            tab.SQLCommand,
            tab.PresentationCODE,
            tab.Datasource,
            tab.IsVisibleBOOL,
            ParameterJSON = parameterJSON ?? string.Empty
        };

        var result = await _clusterConnector.ExecuteAsync(connectionCredentials, "planning.spPOST_Tab", parameters);
        return result;
    }

    public async Task<ExecuteSqlCommandResult> CopyTab(ConnectionCredentials connectionCredentials, CopyTabModel model)
    {
        // Null source and target context values become empty strings; tab IDs, order index and
        // name pass as given.
        dynamic parameters = new
        {
            SourceFactoryID = model.SourceFactoryID ?? string.Empty,
            SourceProductLineID = model.SourceProductLineID ?? string.Empty,
            SourceProductID = model.SourceProductID ?? string.Empty,
            model.SourceTabID,
            TargetFactoryID = model.TargetFactoryID ?? string.Empty,
            TargetProductLineID = model.TargetProductLineID ?? string.Empty,
            TargetProductID = model.TargetProductID ?? string.Empty,
            model.TargetTabID,
            model.TargetOrderIndex,
            model.TargetTabName
        };
        var result = await _clusterConnector.ExecuteAsync(connectionCredentials, "planning.spCOPY_Tab", parameters);
        return result;
    }

    public async Task<ExecuteSqlCommandResult> MoveTab(ConnectionCredentials connectionCredentials, MoveTabModel model)
    {
        // Context values default to empty strings; NewTabID and NewOrderIndex are passed
        // unchanged.
        dynamic parameters = new
        {
            Factory = model.Context.Factory ?? string.Empty,
            ProductLine = model.Context.ProductLine ?? string.Empty,
            Product = model.Context.Product ?? string.Empty,
            model.TabID,
            model.NewTabID,
            model.NewOrderIndex
        };
        var result = await _clusterConnector.ExecuteAsync(connectionCredentials, "planning.spMOVE_Tab", parameters);
        return result;
    }

    public async Task<ExecuteSqlCommandResult> DeleteTab(ConnectionCredentials connectionCredentials, DeleteTabModel model)
    {
        dynamic parameters = new
        {
            Factory = model.Factory ?? string.Empty,
            ProductLine = model.ProductLine ?? string.Empty,
            Product = model.Product ?? string.Empty,
            model.TabID,
        };

        var result = await _clusterConnector.ExecuteAsync(connectionCredentials, "planning.spDELETE_Tab", parameters);
        return result;
    }

    public async Task<ExecuteSqlCommandResult> DeleteTabLayout(ConnectionCredentials connectionCredentials, DeleteTabLayout model)
    {
        dynamic parameters = new
        {
            Factory = model.Factory ?? string.Empty,
            ProductLine = model.ProductLine ?? string.Empty,
            model.TabID,
            model.TabLayoutID,
        };

        var result = await _clusterConnector.ExecuteAsync(connectionCredentials, "planning.spDELETE_TabLayout", parameters);
        return result;
    }

    public async Task SyncPivotTabLayouts(ConnectionCredentials connectionCredentials,
        SyncTabLayoutsModel syncTabLayoutsModel)
    {
        // Only public layouts are propagated; saving a private layout changes no other layout.
        if (syncTabLayoutsModel.Layout.IsPublicLayout == 0)
        {
            return;
        }

        // ReturnAllLayouts is true when the caller forces a sync or the calculated-field
        // preference is on; otherwise the procedure decides which layouts come back.
        var model = new GetTabLayoutsModel
        {
            Context = syncTabLayoutsModel.Context,
            TabID = syncTabLayoutsModel.Tab.TabID,
            ReturnAllLayouts = syncTabLayoutsModel.ForceSync || syncTabLayoutsModel.Preferences.SyncCalculatedFieldChanges
        };

        // The saved layout itself is excluded by LayoutID, so it is never rewritten by its own
        // sync.
        var layouts = await GetTabLayouts(connectionCredentials, model)
            .Where(layout => layout.LayoutID != syncTabLayoutsModel.Layout.LayoutID)
            .ToData();

        var layoutsToSync = layouts;
        var currentLayoutObject = JObject.Parse(syncTabLayoutsModel.Layout.LayoutJSON).DeepClone();
        // Calculated field names are read from each entry's "dataField"; a layout without
        // "calculatedFields" yields no names and no related entries.
        var calculatedFields = currentLayoutObject["calculatedFields"] as JArray;
        var calculatedFieldNames = calculatedFields?.Select(field => field["dataField"]?.Value<string>()) ?? Enumerable.Empty<string>();
        var fields = currentLayoutObject["pivotState"]?["fields"] as JArray;
        // Keeps the saved layout's pivotState.fields entries whose dataField is a calculated
        // field. Example: calculatedFields [{dataField:"Margin"}] and fields [Sales, Margin] gives
        // [Margin].
        var relatedFields = fields?.Where(field => calculatedFieldNames.Contains(field["dataField"]?.Value<string>())).ToList() ?? new List<JToken>();
        var pivotFields = currentLayoutObject["pivotFields"] as JArray;
        var relatedPivotFields = pivotFields?.Where(field => calculatedFieldNames.Contains(field["dataField"]?.Value<string>())).ToList() ?? new List<JToken>();

        foreach (var layout in layoutsToSync)
        {
            var layoutObject = JObject.Parse(layout.LayoutJSON);
            var layoutFields = layoutObject["pivotState"]?["fields"] as JArray;
            var layoutPivotFields = layoutObject["pivotFields"] as JArray;
            // The target's calculated field list is replaced wholesale by the saved layout's list,
            // so calculated fields only the target had are dropped; a missing source list sets the
            // property to null.
            layoutObject["calculatedFields"] = calculatedFields;

            // Only adds entries the target lacks; entries it already has keep their own area and
            // settings.
            UpdatePivotGridFieldsCollection(layoutFields, relatedFields);
            UpdatePivotGridFieldsCollection(layoutPivotFields, relatedPivotFields);

            // The target keeps its own ID, name, order, owner and public flag; only the JSON
            // changes.
            var postTabLayout = new TabLayout
            {
                OrderIndex = layout.OrderIndex,
                LayoutID = layout.LayoutID,
                IsPublicLayout = layout.IsPublicLayout,
                LayoutName = layout.LayoutName,
                LayoutJSON = layoutObject.ToString(Formatting.None),
                LayoutOwner = layout.LayoutOwner
            };

            // Layouts are posted one at a time in the returned order; an exception stops the
            // layouts after it from being posted.
            await PostTabLayout(connectionCredentials, syncTabLayoutsModel.Tab, postTabLayout);
        }
    }

    public async Task SyncFlexmonsterTabLayouts(ConnectionCredentials connectionCredentials,
        SyncTabLayoutsModel syncTabLayoutsModel)
    {
        if (syncTabLayoutsModel.Layout.IsPublicLayout == 0)
        {
            return;
        }

        // Runs in this order, and each step reloads the layouts, so the formatting pass sees the
        // calculated-field changes already posted.
        await SyncFlexmonsterCalculatedFields(connectionCredentials, syncTabLayoutsModel);
        await SyncFlexmonsterConditionalFormatting(connectionCredentials, syncTabLayoutsModel);
    }

    /// <summary>
    /// Updates the pivot grid fields collection by adding calculated fields that it does not contain yet.
    /// </summary>
    /// <remarks>
    /// This method removes data fields from area if a field name does not exist in original fields and adds them to the original fields collection.
    /// </remarks>
    /// <param name="originalFields">The original fields collection.</param>
    /// <param name="calculatedFields">The calculated fields to be updated.</param>
    private static void UpdatePivotGridFieldsCollection(JArray originalFields,
        IEnumerable<JToken> calculatedFields)
    {
        // A null array means the target layout has no such section, and nothing is added to it.
        if (originalFields == null)
        {
            return;
        }

        foreach (var field in calculatedFields)
        {
            var fieldName = field["dataField"]?.Value<string>();
            // Matching is by exact dataField text; a field the target already has is left
            // unchanged.
            var property = originalFields.FirstOrDefault(property => property["dataField"]?.Value<string>() == fieldName);

            if (property == null)
            {
                if (field is JObject jObject)
                {
                    // The added copy is taken out of every area, with areaIndex -1, so it is
                    // available in the target but not placed.
                    jObject.Property("area")?.Remove();
                    jObject["areaIndex"] = -1;
                }

                originalFields.Add(field);
            }
        }
    }
    
    private async Task SyncFlexmonsterCalculatedFields(ConnectionCredentials connectionCredentials,
        SyncTabLayoutsModel syncTabLayoutsModel)
    {
        // Same load as the pivot sync, keyed on the calculated-field preference.
        var model = new GetTabLayoutsModel
        {
            Context = syncTabLayoutsModel.Context,
            TabID = syncTabLayoutsModel.Tab.TabID,
            ReturnAllLayouts = syncTabLayoutsModel.ForceSync || syncTabLayoutsModel.Preferences.SyncCalculatedFieldChanges
        };

        var layouts = await GetTabLayouts(connectionCredentials, model)
            .Where(layout => layout.LayoutID != syncTabLayoutsModel.Layout.LayoutID)
            .ToData();

        var layoutsToSync = layouts;
        // Parsed once and only read, so every target is merged against the same saved layout.
        var currentLayoutObject = JObject.Parse(syncTabLayoutsModel.Layout.LayoutJSON);

        foreach (var layout in layoutsToSync)
        {
            var layoutToSynchronize = JObject.Parse(layout.LayoutJSON);
            layoutToSynchronize = SyncFlexmonsterCalculatedFields(currentLayoutObject, layoutToSynchronize);

            var postTabLayout = new TabLayout
            {
                OrderIndex = layout.OrderIndex,
                LayoutID = layout.LayoutID,
                IsPublicLayout = layout.IsPublicLayout,
                LayoutName = layout.LayoutName,
                LayoutJSON = layoutToSynchronize.ToString(Formatting.None),
                LayoutOwner = layout.LayoutOwner
            };

            await PostTabLayout(connectionCredentials, syncTabLayoutsModel.Tab, postTabLayout);
        }
    }

    private static JObject SyncFlexmonsterCalculatedFields(JObject updatedLayout, JObject layoutToSynchronize)
    {
        // A target without slice.measures starts from a new empty array that is not attached to
        // the layout.
        var measures = (JArray)layoutToSynchronize["slice"]?["measures"] ?? new JArray();
        // Only measures with a "formula", the calculated ones, are candidates to copy.
        var updatedMeasures = ((JArray)updatedLayout["slice"]?["measures"] ?? new JArray()).Where(item => item["formula"] is not null)
            .ToList();

        foreach (var field in measures)
        {
            if (field["formula"] is not null)
            {
                // Target formula measures are matched by uniqueName; caption, uniqueName and
                // formula are overwritten from the saved layout, while other properties such as
                // "active" stay as they were.
                var updatedField = updatedMeasures.FirstOrDefault(f =>
                    field["uniqueName"]?.Value<string>() == f["uniqueName"]?.Value<string>());
                if (updatedField is not null)
                {
                    field["caption"] = updatedField["caption"];
                    field["uniqueName"] = updatedField["uniqueName"];
                    field["formula"] = updatedField["formula"];
                }

                // Removing the match leaves in the list only saved formulas the target lacks.
                updatedMeasures.Remove(updatedField);
            }
        }

        // Example: target [A:f1], saved [A:f2, B:f3] gives target A:f2, plus B:f3 appended with
        // active set to false.
        foreach (var formula  in updatedMeasures)
        {
            formula["active"] = false;
            measures.Add(formula);
        }
        
        // The merged measures are written back only when the target has a slice object; otherwise
        // the target is returned without them.
        if (layoutToSynchronize["slice"] is JObject slice)
        {
            slice["measures"] = measures;
        }
        return layoutToSynchronize;
    }

    private async Task SyncFlexmonsterConditionalFormatting(ConnectionCredentials connectionCredentials,
        SyncTabLayoutsModel syncTabLayoutsModel)
    {
        // Reloads the layouts, this time keyed on the conditional-formatting preference.
        var model = new GetTabLayoutsModel
        {
            Context = syncTabLayoutsModel.Context,
            TabID = syncTabLayoutsModel.Tab.TabID,
            ReturnAllLayouts = syncTabLayoutsModel.ForceSync || syncTabLayoutsModel.Preferences.SyncFlexmonsterConditionalFormatting
        };

        var layouts = await GetTabLayouts(connectionCredentials, model)
            .Where(layout => layout.LayoutID != syncTabLayoutsModel.Layout.LayoutID)
            .ToData();

        var layoutsToSync = layouts;
        var currentLayoutObject = JObject.Parse(syncTabLayoutsModel.Layout.LayoutJSON);

        foreach (var layout in layoutsToSync)
        {
            var layoutToSynchronize = JObject.Parse(layout.LayoutJSON);
            layoutToSynchronize = SyncFlexmonsterConditionalFormatting(currentLayoutObject, layoutToSynchronize);

            var postTabLayout = new TabLayout
            {
                OrderIndex = layout.OrderIndex,
                LayoutID = layout.LayoutID,
                IsPublicLayout = layout.IsPublicLayout,
                LayoutName = layout.LayoutName,
                LayoutJSON = layoutToSynchronize.ToString(Formatting.None),
                LayoutOwner = layout.LayoutOwner
            };

            await PostTabLayout(connectionCredentials, syncTabLayoutsModel.Tab, postTabLayout);
        }
    }

    public JObject SyncFlexmonsterConditionalFormatting(JObject updatedLayout, JObject layoutToSynchronize)
    {
        var layoutConditions = (JArray)layoutToSynchronize["conditions"] ?? new JArray();
        var updatedConditions = (JArray)updatedLayout["conditions"] ?? new JArray();

        // An empty or missing source list leaves the target untouched.
        if (updatedConditions.Count == 0)
        {
            return layoutToSynchronize;
        }

        foreach (var item in updatedConditions)
        {
            // Conditions are compared as serialized JSON text, so only an identical condition,
            // with the same property order, counts as present. The target list is re-serialized
            // for each item, so duplicates inside the source list are added once.
            var contains = layoutConditions.Select(JsonConvert.SerializeObject).Contains(JsonConvert.SerializeObject(item));
            
            if (!contains)
            {
                layoutConditions.Add(item);
            }
        }
        
        // Target conditions are never removed or changed; this also creates "conditions" when the
        // target had none.
        layoutToSynchronize["conditions"] = layoutConditions;
        return layoutToSynchronize;
    }

    private static TabLayout GetDefaultTabLayout(string layoutJson)
    {
        return new TabLayout
        {
            LayoutID = DefaultTabLayoutId,
            LayoutName = DefaultTabLayoutName,
            LayoutJSON = layoutJson,
            OrderIndex = 1,
            IsPublicLayout = 1
        };
    }

    public async Task<GetStoredProcedureResult<IReadOnlyCollection<string>>> GetTabColumnNames(
        ConnectionCredentials connectionCredentials, GetTabDataModel model)
    {
        // Builds the same optional parameters as GetTabData.
        dynamic parameters = new ExpandoObject();

        if (!string.IsNullOrEmpty(model?.Factory))
        {
            parameters.FactoryID = model.Factory;
        }

        if (!string.IsNullOrEmpty(model?.ProductLine))
        {
            parameters.ProductLineID = model.ProductLine;
        }

        if (!string.IsNullOrEmpty(model?.Product))
        {
            parameters.ProductID = model.Product;
        }

        if (!string.IsNullOrEmpty(model?.ParameterJSON))
        {
            parameters.ParameterJSON = _parametersService.ConvertToParameterJSONString(model.ParameterJSON);
        }

        if (model?.Datasource == SqlCommandDataSourceName)
        {
            // Writes the substituted SQL back into the caller's model before running it.
            model.SQLCommand = PrepareSqlCommand(connectionCredentials?.Username, model);
        }

        var cmdResults = model?.Datasource == SqlCommandDataSourceName
            ? await _clusterConnector.ExecuteQueryAsync(connectionCredentials, model.SQLCommand)
            : await _clusterConnector.GetDyn(connectionCredentials, model?.Datasource ?? string.Empty, (ExpandoObject)parameters);

        // Column names are the keys of the first row; with no rows the list is null, while status,
        // operation and message are copied from the query result.
        return new GetStoredProcedureResult<IReadOnlyCollection<string>>(
            cmdResults.StatusCode,
            cmdResults.Operation,
            cmdResults.Message,
            cmdResults.Data.FirstOrDefault()?.Keys.ToList()
        );
    }

    private static string PrepareSqlCommand(string username, GetTabDataModel model)
    {
        // The lazy pattern takes the shortest text between braces, so "{FactoryID}" captures
        // "FactoryID" and "{a}{b}" gives two matches.
        var regex = @"\{(.*?)\}";
        var availableVariables = new List<string> { "Username", "FactoryID", "ProductLineID" };

        var newSqlCommand = Regex.Replace(model.SQLCommand, regex, match =>
        {
            var varName = match.Groups[1].Value;
            // Names are compared case-insensitively; any other braced text, including "{}", throws
            // RenlarelException and stops the whole query.
            if (availableVariables.Contains(varName, StringComparer.OrdinalIgnoreCase))
            {
                // Values go in with quotes doubled but without surrounding quotes, so the SQL must
                // quote the placeholder itself. Example: "WHERE F = '{factoryid}'" with Factory
                // "O'K" becomes "WHERE F = 'O''K'".
                return varName.ToUpperInvariant() switch
                {
                    "USERNAME" => EscapeSqlValue(username),
                    "FACTORYID" => EscapeSqlValue(model.Factory),
                    "PRODUCTLINEID" => EscapeSqlValue(model.ProductLine),
                    _ => match.Value
                };
            }

            throw new RenlarelException($"Variable {varName} is not supported.");
        }, RegexOptions.IgnoreCase);

        return newSqlCommand;
    }

    private static string EscapeSqlValue(string value)
    {
        // Doubles each single quote, so "O'K" becomes "O''K"; null stays null.
        return value?.Replace("'", "''");
    }
}
