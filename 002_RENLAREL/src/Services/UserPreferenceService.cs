/*
 * Loads and stores a large set of named settings in a database through stored procedures, and maps
 * them to and from one UserPreferences object. GetUserPreferences reads every row in one call and
 * lays each recognised ID over a fresh default object. SaveUserPreferences writes each property
 * back through a typed setter, one call per setting ID. The typed getters and setters (boolean,
 * text, raw string, number, JSON) each reach the store for a single ID, and every write passes
 * through TrySetSetting, which logs failures and swallows them. Small helpers for timeouts, bulk
 * copy, the scheduler and OData wrap those getters with fixed IDs and fallback constants, and a
 * full save ends by pushing the command timeout into a shared cache.
 */
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using RENLAREL.Extensions;
using RENLAREL.Models;
using RENLAREL.Models.AppConfiguration;
using RENLAREL.Models.DatabaseSettings;
using RENLAREL.Models.Parameters;
using RENLAREL.Models.Tables;
using RENLAREL.Services.Cache;
using RENLAREL.Services.Parameters;

namespace RENLAREL.Services;

/// <summary>
/// Holds no setting values between calls: its fields are the injected services and one
/// configuration object. Every method takes connection credentials and goes to the store, so each
/// read reflects what is stored at that moment.
/// </summary>
public class UserPreferenceService : IUserPreferenceService
{
    /// <summary>
    /// The only route to the database: GetCollection reads the full list, Get reads one row, and
    /// ExecuteAsync performs writes.
    /// </summary>
    private readonly IClusterConnector _clusterConnector;
    /// <summary>
    /// Used only to turn pipeline global parameters to and from their string form.
    /// </summary>
    private readonly IParametersService _parametersService;
    /// <summary>
    /// Only its ThemeColor is read, as the starting value of the cluster theme color before stored
    /// settings are applied.
    /// </summary>
    private readonly CoreSettings _coreSettings;
    /// <summary>
    /// Written once, at the end of SaveUserPreferences, with the command timeout in minutes read
    /// back from storage.
    /// </summary>
    private readonly IDbCommandTimeoutCache _dbCommandTimeoutCache;

    /// <summary>
    /// All four dependencies are required by the constructor, and it does no work beyond storing
    /// them. Nothing is read from the database until a method is called.
    /// </summary>
    public UserPreferenceService(
        IClusterConnector clusterConnector,
        IParametersService parametersService,
        IOptionsSnapshot<CoreSettings> coreSettings,
        IDbCommandTimeoutCache dbCommandTimeoutCache
    )
    {
        _clusterConnector = clusterConnector;
        _parametersService = parametersService;
        _dbCommandTimeoutCache = dbCommandTimeoutCache;
        // IOptionsSnapshot yields the options for the current scope. Value is read once here, and
        // that CoreSettings instance serves every later call on this object.
        _coreSettings = coreSettings.Value;
    }

    /// <summary>
    /// Builds the whole preferences object from one read of all settings, so loading costs a single
    /// round trip rather than one query per ID. Rows whose SettingID matches a case overwrite one
    /// property each. Rows with unknown IDs are ignored. If the same ID came back twice, the later
    /// row would win, because rows are applied in the order they are enumerated.
    /// </summary>
    public async Task<UserPreferences> GetUserPreferences(ConnectionCredentials connectionCredentials)
    {
        // A new default object is made on every call. Properties with no stored row, or whose row
        // is rejected by its case's guard, keep their default values.
        var userPreferences = GetDefaultUserPreferences();
        // The empty anonymous object calls the list procedure with no parameters. The awaited
        // result goes through ToData and is then enumerated as TSettings rows.
        var settings = (
            await _clusterConnector.GetCollection<TSettings>(connectionCredentials, "system.pGET_Settings", new { }).ToData()
        );
        // Each row is matched against the switch independently, so the order of rows only matters
        // when two rows share an ID.
        foreach (var setting in settings)
        {
            // The match is on the exact SettingID string. An ID with a different letter case, or
            // with extra spaces, falls through every case and is ignored.
            switch (setting.SettingID)
            {
                // Boolean settings are stored as numbers. Any nonzero ValueInt means true, so 1
                // and 2 both give true and only 0 gives false. These flags have no guard, so a
                // stored row always replaces the default.
                case "IdInBreadcrumbs":
                    userPreferences.IdInBreadcrumbs = setting.ValueInt != 0;
                    break;
                case "IdInTreeView":
                    userPreferences.IdInTreeView = setting.ValueInt != 0;
                    break;
                // With this IsNullOrEmpty guard, a null or empty ValueText keeps the current
                // value. Clearing the theme color in storage therefore brings back the configured
                // ThemeColor instead of blanking it. The same guard applies to the cluster name,
                // description and sidebar URL cases that follow.
                case "ClusterThemeColor":
                    userPreferences.ClusterThemeColor = !string.IsNullOrEmpty(setting.ValueText) ? setting.ValueText : userPreferences.ClusterThemeColor;
                    break;
                case "ClusterName":
                    userPreferences.ClusterName = !string.IsNullOrEmpty(setting.ValueText) ? setting.ValueText : userPreferences.ClusterName;
                    break;
                case "ClusterDescription":
                    userPreferences.ClusterDescription = !string.IsNullOrEmpty(setting.ValueText) ? setting.ValueText : userPreferences.ClusterDescription;
                    break;
                case "SidebarUrl":
                    userPreferences.SidebarUrl = !string.IsNullOrEmpty(setting.ValueText) ? setting.ValueText : userPreferences.SidebarUrl;
                    break;
                case "MaintenanceMode":
                    userPreferences.MaintenanceMode = setting.ValueInt != 0;
                    break;
                // DBVersion may be stored as a number or as text. GetDBVersion chooses the branch
                // from the row's DataTypeCODE and falls back to the current value.
                case "DBVersion":
                    userPreferences.DBVersion = GetDBVersion(setting, userPreferences);
                    break;
                // Only null is rejected here, unlike the IsNullOrEmpty cases above. An empty
                // string from storage does replace the default start route.
                case "IntegrationPreferencesIntegrationStartRoute":
                    userPreferences.IntegrationPreferences.IntegrationStartRoute = setting.ValueText != null ? setting.ValueText : userPreferences.IntegrationPreferences.IntegrationStartRoute;
                    break;
                // Numeric settings accept zero and positive values, and a negative ValueInt keeps
                // the default. For example, -1 leaves the default timeout in place, while 0 is
                // taken as 0. The same rule is used for the batch size, attachment limit, command
                // timeout and product file size cases.
                case "IntegrationPreferencesIntegrationTimeoutPeriodMin":
                    userPreferences.IntegrationPreferences.IntegrationTimeoutPeriodMin = setting.ValueInt >= 0 ? setting.ValueInt : userPreferences.IntegrationPreferences.IntegrationTimeoutPeriodMin;
                    break;
                case "IntegrationPreferencesSchedulerEnabled":
                    userPreferences.IntegrationPreferences.SchedulerEnabled = setting.ValueInt != 0;
                    break;
                // Assigned without a guard. A row whose ValueText is null sets the owner server to
                // null instead of keeping a default.
                case "IntegrationPreferencesSchedulerOwnerServer":
                    userPreferences.IntegrationPreferences.SchedulerOwnerServer = setting.ValueText;
                    break;
                case "IntegrationPreferencesBulkCopyBatchSize":
                    userPreferences.IntegrationPreferences.BulkCopyBatchSize = setting.ValueInt >= 0 ? setting.ValueInt : userPreferences.IntegrationPreferences.BulkCopyBatchSize;
                    break;
                case "IntegrationPreferencesEmailAttachmentFileSizeLimit":
                    userPreferences.IntegrationPreferences.EmailAttachmentFileSizeLimit = setting.ValueInt >= 0 ? setting.ValueInt : userPreferences.IntegrationPreferences.EmailAttachmentFileSizeLimit;
                    break;
                // Also assigned as stored, so a null or empty log level from the row replaces
                // whatever the default object held.
                case "IntegrationPreferencesEtlLogLevel":
                    userPreferences.IntegrationPreferences.EtlLogLevel = setting.ValueText;
                    break;
                case "IntegrationPreferencesPipelineQueueEnabled":
                    userPreferences.IntegrationPreferences.PipelineQueueEnabled = setting.ValueInt != 0;
                    break;
                case "PlanningPreferencesCommandTimeoutPeriodMin":
                    userPreferences.PlanningPreferences.CommandTimeoutPeriodMin = setting.ValueInt >= 0 ? setting.ValueInt : userPreferences.PlanningPreferences.CommandTimeoutPeriodMin;
                    break;
                // Same IsNullOrEmpty guard as the cluster texts: an empty stored user name keeps
                // the default.
                case "PlanningPreferencesPowerLoaderUser":
                    userPreferences.PlanningPreferences.PowerLoaderUser = !string.IsNullOrEmpty(setting.ValueText) ? setting.ValueText : userPreferences.PlanningPreferences.PowerLoaderUser;
                    break;
                case "PlanningPreferencesClusterIcon":
                    userPreferences.PlanningPreferences.ClusterIcon = !string.IsNullOrEmpty(setting.ValueText) ? setting.ValueText : userPreferences.PlanningPreferences.ClusterIcon;
                    break;
                case "PlanningPreferencesConcurrentUsers":
                    userPreferences.PlanningPreferences.ConcurrentUsers = setting.ValueInt != 0;
                    break;
                // Stored as serialized JSON. ParseJSONSetting keeps the current default list when
                // ValueJSON is empty or does not deserialize as a string array.
                case "PlanningPreferencesProductFileExtensions":
                    userPreferences.PlanningPreferences.ProductFileExtensions = ParseJSONSetting<string[]>(setting, userPreferences.PlanningPreferences.ProductFileExtensions);
                    break;
                case "PlanningPreferencesProductFileSizeLimit":
                    userPreferences.PlanningPreferences.ProductFileSizeLimit = setting.ValueInt >= 0 ? setting.ValueInt : userPreferences.PlanningPreferences.ProductFileSizeLimit;
                    break;
                case "PlanningPreferencesPDTHighlightChangedValues":
                    userPreferences.PlanningPreferences.PDTHighlightChangedValues = setting.ValueInt != 0;
                    break;
                case "PlanningPreferencesPDTChangedValuesHighlightColor":
                    userPreferences.PlanningPreferences.PDTChangedValuesHighlightColor = !string.IsNullOrEmpty(setting.ValueText) ? setting.ValueText : userPreferences.PlanningPreferences.PDTChangedValuesHighlightColor;
                    break;
                // Both OData credentials are taken as stored, including null, with no default
                // fallback.
                case "ODataOptionsUsername":
                    userPreferences.ODataOptions.Username = setting.ValueText;
                    break;
                case "ODataOptionsPassword":
                    userPreferences.ODataOptions.Password = setting.ValueText;
                    break;
                case "SidebarPreferencesTreeViewDragAndDrop":
                    userPreferences.SidebarPreferences.TreeViewDragAndDrop = setting.ValueInt != 0;
                    break;
                case "SidebarPreferencesShowExistingDocumentsIcon":
                    userPreferences.SidebarPreferences.ShowExistingDocumentsIcon = setting.ValueInt != 0;
                    break;
                case "SidebarPreferencesExport":
                    userPreferences.SidebarPreferences.Export = setting.ValueInt != 0;
                    break;
                case "SidebarPreferencesExportWithReadRights":
                    userPreferences.SidebarPreferences.ExportWithReadRights = setting.ValueInt != 0;
                    break;
                case "SidebarPreferencesImport":
                    userPreferences.SidebarPreferences.Import = setting.ValueInt != 0;
                    break;
                case "SidebarPreferencesAddFactory":
                    userPreferences.SidebarPreferences.AddFactory = setting.ValueInt != 0;
                    break;
                case "SidebarPreferencesAddProduct":
                    userPreferences.SidebarPreferences.AddProduct = setting.ValueInt != 0;
                    break;
                case "SidebarPreferencesCopyFactory":
                    userPreferences.SidebarPreferences.CopyFactory = setting.ValueInt != 0;
                    break;
                case "SidebarPreferencesCopyProduct":
                    userPreferences.SidebarPreferences.CopyProduct = setting.ValueInt != 0;
                    break;
                case "SidebarPreferencesDeleteFactory":
                    userPreferences.SidebarPreferences.DeleteFactory = setting.ValueInt != 0;
                    break;
                case "SidebarPreferencesDeleteProduct":
                    userPreferences.SidebarPreferences.DeleteProduct = setting.ValueInt != 0;
                    break;
                case "SidebarPreferencesEditProperties":
                    userPreferences.SidebarPreferences.EditProperties = setting.ValueInt != 0;
                    break;
                case "SidebarPreferencesMoveFactory":
                    userPreferences.SidebarPreferences.MoveFactory = setting.ValueInt != 0;
                    break;
                case "SidebarPreferencesMoveProduct":
                    userPreferences.SidebarPreferences.MoveProduct = setting.ValueInt != 0;
                    break;
                case "SidebarPreferencesSendTemplate":
                    userPreferences.SidebarPreferences.SendTemplate = setting.ValueInt != 0;
                    break;
                case "SidebarPreferencesAddProductLine":
                    userPreferences.SidebarPreferences.AddProductLine = setting.ValueInt != 0;
                    break;
                case "SidebarPreferencesCopyProductLine":
                    userPreferences.SidebarPreferences.CopyProductLine = setting.ValueInt != 0;
                    break;
                case "SidebarPreferencesDeleteProductLine":
                    userPreferences.SidebarPreferences.DeleteProductLine = setting.ValueInt != 0;
                    break;
                case "SidebarPreferencesMoveProductLine":
                    userPreferences.SidebarPreferences.MoveProductLine = setting.ValueInt != 0;
                    break;
                case "SidebarPreferencesEditGlobalAttributes":
                    userPreferences.SidebarPreferences.EditGlobalAttributes = setting.ValueInt != 0;
                    break;
                case "SidebarPreferencesEditProductFiles":
                    userPreferences.SidebarPreferences.EditProductFiles = setting.ValueInt != 0;
                    break;
                case "SidebarPreferencesPowerload":
                    userPreferences.SidebarPreferences.Powerload = setting.ValueInt != 0;
                    break;
                case "SidebarPreferencesActions":
                    userPreferences.SidebarPreferences.Actions = setting.ValueInt != 0;
                    break;
                case "SidebarPreferencesFlexAction":
                    userPreferences.SidebarPreferences.FlexAction = setting.ValueInt != 0;
                    break;
                // The cluster, factory, product line, product and tab groups below all use the
                // same nonzero-is-true rule as the sidebar flags.
                case "ClusterPreferencesSave":
                    userPreferences.ClusterPreferences.Save = setting.ValueInt != 0;
                    break;
                case "ClusterPreferencesActions":
                    userPreferences.ClusterPreferences.Actions = setting.ValueInt != 0;
                    break;
                case "FactoryPreferencesSave":
                    userPreferences.FactoryPreferences.Save = setting.ValueInt != 0;
                    break;
                case "FactoryPreferencesActions":
                    userPreferences.FactoryPreferences.Actions = setting.ValueInt != 0;
                    break;
                case "ProductLinePreferencesComment":
                    userPreferences.ProductLinePreferences.Comment = setting.ValueInt != 0;
                    break;
                case "ProductLinePreferencesHyperlink":
                    userPreferences.ProductLinePreferences.Hyperlink = setting.ValueInt != 0;
                    break;
                case "ProductLinePreferencesSave":
                    userPreferences.ProductLinePreferences.Save = setting.ValueInt != 0;
                    break;
                case "ProductLinePreferencesAddProduct":
                    userPreferences.ProductLinePreferences.AddProduct = setting.ValueInt != 0;
                    break;
                case "ProductLinePreferencesCopyProduct":
                    userPreferences.ProductLinePreferences.CopyProduct = setting.ValueInt != 0;
                    break;
                case "ProductLinePreferencesDeleteProduct":
                    userPreferences.ProductLinePreferences.DeleteProduct = setting.ValueInt != 0;
                    break;
                case "ProductLinePreferencesExportProduct":
                    userPreferences.ProductLinePreferences.ExportProduct = setting.ValueInt != 0;
                    break;
                case "ProductLinePreferencesActions":
                    userPreferences.ProductLinePreferences.Actions = setting.ValueInt != 0;
                    break;
                case "ProductLinePreferencesFlexAction":
                    userPreferences.ProductLinePreferences.FlexAction = setting.ValueInt != 0;
                    break;
                case "ProductLinePreferencesFlexDrill":
                    userPreferences.ProductLinePreferences.FlexDrill = setting.ValueInt != 0;
                    break;
                case "ProductLinePreferencesFlexSearch":
                    userPreferences.ProductLinePreferences.FlexSearch = setting.ValueInt != 0;
                    break;
                case "ProductLinePreferencesMoveProduct":
                    userPreferences.ProductLinePreferences.MoveProduct = setting.ValueInt != 0;
                    break;
                case "ProductLinePreferencesResetLayout":
                    userPreferences.ProductLinePreferences.ResetLayout = setting.ValueInt != 0;
                    break;
                case "ProductLinePreferencesSaveLayout":
                    userPreferences.ProductLinePreferences.SaveLayout = setting.ValueInt != 0;
                    break;
                case "ProductLinePreferencesLoadLayout":
                    userPreferences.ProductLinePreferences.LoadLayout = setting.ValueInt != 0;
                    break;
                case "ProductLinePreferencesSendLayout":
                    userPreferences.ProductLinePreferences.SendLayout = setting.ValueInt != 0;
                    break;
                case "ProductLinePreferencesDeleteLayout":
                    userPreferences.ProductLinePreferences.DeleteLayout = setting.ValueInt != 0;
                    break;
                case "ProductLinePreferencesSendTemplate":
                    userPreferences.ProductLinePreferences.SendTemplate = setting.ValueInt != 0;
                    break;
                case "ProductLinePreferencesCancelDataChanges":
                    userPreferences.ProductLinePreferences.CancelDataChanges = setting.ValueInt != 0;
                    break;
                case "ProductLinePreferencesEditProductFiles":
                    userPreferences.ProductLinePreferences.EditProductFiles = setting.ValueInt != 0;
                    break;
                case "ProductLinePreferencesFillToEnd":
                    userPreferences.ProductLinePreferences.FillToEnd = setting.ValueInt != 0;
                    break;
                case "ProductLinePreferencesEditProperties":
                    userPreferences.ProductLinePreferences.EditProperties = setting.ValueInt != 0;
                    break;
                case "ProductPreferencesAdd":
                    userPreferences.ProductPreferences.Add = setting.ValueInt != 0;
                    break;
                case "ProductPreferencesComment":
                    userPreferences.ProductPreferences.Comment = setting.ValueInt != 0;
                    break;
                case "ProductPreferencesDistribute":
                    userPreferences.ProductPreferences.Distribute = setting.ValueInt != 0;
                    break;
                case "ProductPreferencesDivide":
                    userPreferences.ProductPreferences.Divide = setting.ValueInt != 0;
                    break;
                case "ProductPreferencesDesignMode":
                    userPreferences.ProductPreferences.DesignMode = setting.ValueInt != 0;
                    break;
                case "ProductPreferencesFill":
                    userPreferences.ProductPreferences.Fill = setting.ValueInt != 0;
                    break;
                case "ProductPreferencesHyperlink":
                    userPreferences.ProductPreferences.Hyperlink = setting.ValueInt != 0;
                    break;
                case "ProductPreferencesMultiply":
                    userPreferences.ProductPreferences.Multiply = setting.ValueInt != 0;
                    break;
                case "ProductPreferencesSave":
                    userPreferences.ProductPreferences.Save = setting.ValueInt != 0;
                    break;
                case "ProductPreferencesSubstract":
                    userPreferences.ProductPreferences.Substract = setting.ValueInt != 0;
                    break;
                case "ProductPreferencesActions":
                    userPreferences.ProductPreferences.Actions = setting.ValueInt != 0;
                    break;
                case "ProductPreferencesFlexAction":
                    userPreferences.ProductPreferences.FlexAction = setting.ValueInt != 0;
                    break;
                case "ProductPreferencesFlexDrill":
                    userPreferences.ProductPreferences.FlexDrill = setting.ValueInt != 0;
                    break;
                case "ProductPreferencesFlexSearch":
                    userPreferences.ProductPreferences.FlexSearch = setting.ValueInt != 0;
                    break;
                case "ProductPreferencesFormulaBar":
                    userPreferences.ProductPreferences.FormulaBar = setting.ValueInt != 0;
                    break;
                case "ProductPreferencesInputHelper":
                    userPreferences.ProductPreferences.InputHelper = setting.ValueInt != 0;
                    break;
                case "ProductPreferencesShowStatements":
                    userPreferences.ProductPreferences.ShowStatements = setting.ValueInt != 0;
                    break;
                case "ProductPreferencesDeleteValueSeries":
                    userPreferences.ProductPreferences.DeleteValueSeries = setting.ValueInt != 0;
                    break;
                case "ProductPreferencesDistributeWithRatio":
                    userPreferences.ProductPreferences.DistributeWithRatio = setting.ValueInt != 0;
                    break;
                case "ProductPreferencesEditValueSeries":
                    userPreferences.ProductPreferences.EditValueSeries = setting.ValueInt != 0;
                    break;
                case "ProductPreferencesSearchAndReplace":
                    userPreferences.ProductPreferences.SearchAndReplace = setting.ValueInt != 0;
                    break;
                case "ProductPreferencesExportToExcel":
                    userPreferences.ProductPreferences.ExportToExcel = setting.ValueInt != 0;
                    break;
                case "ProductPreferencesInsertValueSeries":
                    userPreferences.ProductPreferences.InsertValueSeries = setting.ValueInt != 0;
                    break;
                case "ProductPreferencesMoveValueSeries":
                    userPreferences.ProductPreferences.MoveValueSeries = setting.ValueInt != 0;
                    break;
                case "ProductPreferencesDeleteTimeID":
                    userPreferences.ProductPreferences.DeleteTimeID = setting.ValueInt != 0;
                    break;
                case "ProductPreferencesEditTimeID":
                    userPreferences.ProductPreferences.EditTimeID = setting.ValueInt != 0;
                    break;
                case "ProductPreferencesInsertTimeID":
                    userPreferences.ProductPreferences.InsertTimeID = setting.ValueInt != 0;
                    break;
                case "ProductPreferencesEditProductFiles":
                    userPreferences.ProductPreferences.EditProductFiles = setting.ValueInt != 0;
                    break;
                case "ProductPreferencesEditComment":
                    userPreferences.ProductPreferences.EditComment = setting.ValueInt != 0;
                    break;
                case "ProductPreferencesFillToTheEnd":
                    userPreferences.ProductPreferences.FillToTheEnd = setting.ValueInt != 0;
                    break;
                case "TabPreferencesOptions":
                    userPreferences.TabPreferences.Options = setting.ValueInt != 0;
                    break;
                case "TabPreferencesReloadTab":
                    userPreferences.TabPreferences.ReloadTab = setting.ValueInt != 0;
                    break;
                case "TabPreferencesExportTab":
                    userPreferences.TabPreferences.ExportTab = setting.ValueInt != 0;
                    break;
                case "TabPreferencesExportTabWithReadRights":
                    userPreferences.TabPreferences.ExportTabWithReadRights = setting.ValueInt != 0;
                    break;
                case "TabPreferencesImportTab":
                    userPreferences.TabPreferences.ImportTab = setting.ValueInt != 0;
                    break;
                case "TabPreferencesAddTab":
                    userPreferences.TabPreferences.AddTab = setting.ValueInt != 0;
                    break;
                case "TabPreferencesEditSQLCommandInTabs":
                    userPreferences.TabPreferences.EditSQLCommandInTabs = setting.ValueInt != 0;
                    break;
                case "TabPreferencesSaveLayout":
                    userPreferences.TabPreferences.SaveLayout = setting.ValueInt != 0;
                    break;
                case "TabPreferencesChangeCellFormat":
                    userPreferences.TabPreferences.ChangeCellFormat = setting.ValueInt != 0;
                    break;
                case "TabPreferencesChangeChartPosition":
                    userPreferences.TabPreferences.ChangeChartPosition = setting.ValueInt != 0;
                    break;
                case "TabPreferencesChangeFieldsWidth":
                    userPreferences.TabPreferences.ChangeFieldsWidth = setting.ValueInt != 0;
                    break;
                case "TabPreferencesChartGeneralOptions":
                    userPreferences.TabPreferences.ChartGeneralOptions = setting.ValueInt != 0;
                    break;
                case "TabPreferencesEditLabelsAlignment":
                    userPreferences.TabPreferences.EditLabelsAlignment = setting.ValueInt != 0;
                    break;
                case "TabPreferencesEditTotalsVisibility":
                    userPreferences.TabPreferences.EditTotalsVisibility = setting.ValueInt != 0;
                    break;
                case "TabPreferencesExportToExcel":
                    userPreferences.TabPreferences.ExportToExcel = setting.ValueInt != 0;
                    break;
                case "TabPreferencesToggleFieldList":
                    userPreferences.TabPreferences.ToggleFieldList = setting.ValueInt != 0;
                    break;
                case "TabPreferencesEditNumericFieldsFormat":
                    userPreferences.TabPreferences.EditNumericFieldsFormat = setting.ValueInt != 0;
                    break;
                case "TabPreferencesPivotGridGeneralOptions":
                    userPreferences.TabPreferences.PivotGridGeneralOptions = setting.ValueInt != 0;
                    break;
                case "TabPreferencesEditDataFieldsAggregationTypes":
                    userPreferences.TabPreferences.EditDataFieldsAggregationTypes = setting.ValueInt != 0;
                    break;
                case "TabPreferencesEditPivotGridFieldPanel":
                    userPreferences.TabPreferences.EditPivotGridFieldPanel = setting.ValueInt != 0;
                    break;
                case "TabPreferencesExportToPDF":
                    userPreferences.TabPreferences.ExportToPDF = setting.ValueInt != 0;
                    break;
                case "TabPreferencesPrivateLayouts":
                    userPreferences.TabPreferences.PrivateLayouts = setting.ValueInt != 0;
                    break;
                case "TabPreferencesMultipleLayouts":
                    userPreferences.TabPreferences.MultipleLayouts = setting.ValueInt != 0;
                    break;
                case "TabPreferencesUserEditPublicLayouts":
                    userPreferences.TabPreferences.UserEditPublicLayouts = setting.ValueInt != 0;
                    break;
                case "TabPreferencesUserEditCalculatedFields":
                    userPreferences.TabPreferences.UserEditCalculatedFields = setting.ValueInt != 0;
                    break;
                case "TabPreferencesUserEditConditionalFormatting":
                    userPreferences.TabPreferences.UserEditConditionalFormatting = setting.ValueInt != 0;
                    break;
                // Taken as stored through the null-forgiving operator. A null ValueText passes
                // straight into the property.
                case "TabPreferencesFlexmonsterConditionalFormatting":
                    userPreferences.TabPreferences.FlexmonsterConditionalFormatting = setting.ValueText!;
                    break;
                case "TabPreferencesSyncFlexmonsterConditionalFormatting":
                    userPreferences.TabPreferences.SyncFlexmonsterConditionalFormatting = setting.ValueInt != 0;
                    break;
                case "TabPreferencesSyncCalculatedFieldChanges":
                    userPreferences.TabPreferences.SyncCalculatedFieldChanges = setting.ValueInt != 0;
                    break;
                case "TabPreferencesEditCalculatedFieldsUserLayouts":
                    userPreferences.TabPreferences.EditCalculatedFieldsUserLayouts = setting.ValueInt != 0;
                    break;
                case "TabPreferencesEditConditionalFormattingUserLayouts":
                    userPreferences.TabPreferences.EditConditionalFormattingUserLayouts = setting.ValueInt != 0;
                    break;
            }
        }
        // Returned even when the query produced no rows; in that case every property holds its
        // default.
        return userPreferences;
    }

    /// <summary>
    /// Persists every property as its own setting row, one awaited stored-procedure call after
    /// another, so a save of N properties costs N round trips. Each setter returns a success flag,
    /// and every flag is discarded here. A failed write is only logged inside TrySetSetting and the
    /// remaining writes still run, so a save can end with some settings updated and others not.
    /// DBVersion is read by GetUserPreferences but is not written here.
    /// </summary>
    public async Task SaveUserPreferences(ConnectionCredentials connectionCredentials, UserPreferences userPreferences)
    {
        // Used only to supply fallbacks for the numeric settings, so a null number is written as
        // its default rather than as null.
        var defaultPreferences = GetDefaultUserPreferences();
        // Booleans are written as ValueInt 1 or 0 with data type BOOLEAN, which is the reverse of
        // the nonzero test used when reading.
        await SetBooleanSetting(connectionCredentials, "IdInBreadcrumbs", userPreferences.IdInBreadcrumbs);
        await SetBooleanSetting(connectionCredentials, "IdInTreeView", userPreferences.IdInTreeView);
        // Text settings are written as given, including null or empty strings. On the next load,
        // the IsNullOrEmpty guard turns an empty theme color back into the configured ThemeColor.
        await SetTextSetting(connectionCredentials, "ClusterThemeColor", userPreferences.ClusterThemeColor);
        await SetTextSetting(connectionCredentials, "ClusterName", userPreferences.ClusterName);
        await SetTextSetting(connectionCredentials, "ClusterDescription", userPreferences.ClusterDescription);
        await SetTextSetting(connectionCredentials, "SidebarUrl", userPreferences.SidebarUrl);
        await SetBooleanSetting(connectionCredentials, "MaintenanceMode", userPreferences.MaintenanceMode);
        // The start route goes through SetTextSetting unchanged. Because its read case rejects
        // only null, an empty route saved here is loaded back as empty.
        await SetTextSetting(connectionCredentials, "IntegrationPreferencesIntegrationStartRoute", userPreferences.IntegrationPreferences.IntegrationStartRoute);
        // The default object's value is passed as the fallback. SetNumberSetting writes it only
        // when the incoming value is null.
        await SetNumberSetting(connectionCredentials, "IntegrationPreferencesIntegrationTimeoutPeriodMin", userPreferences.IntegrationPreferences.IntegrationTimeoutPeriodMin, defaultPreferences.IntegrationPreferences.IntegrationTimeoutPeriodMin);
        await SetBooleanSetting(connectionCredentials, "IntegrationPreferencesSchedulerEnabled", userPreferences.IntegrationPreferences.SchedulerEnabled);
        // Written from the object passed in. The owner server can also be changed on its own
        // through SetSchedulerOwnerServer, and whichever write runs last is the one stored.
        await SetTextSetting(connectionCredentials, "IntegrationPreferencesSchedulerOwnerServer", userPreferences.IntegrationPreferences.SchedulerOwnerServer);
        await SetNumberSetting(connectionCredentials, "IntegrationPreferencesBulkCopyBatchSize", userPreferences.IntegrationPreferences.BulkCopyBatchSize, defaultPreferences.IntegrationPreferences.BulkCopyBatchSize);
        await SetNumberSetting(connectionCredentials, "IntegrationPreferencesEmailAttachmentFileSizeLimit", userPreferences.IntegrationPreferences.EmailAttachmentFileSizeLimit, defaultPreferences.IntegrationPreferences.EmailAttachmentFileSizeLimit);
        await SetTextSetting(connectionCredentials, "IntegrationPreferencesEtlLogLevel", userPreferences.IntegrationPreferences.EtlLogLevel);
        await SetBooleanSetting(connectionCredentials, "IntegrationPreferencesPipelineQueueEnabled", userPreferences.IntegrationPreferences.PipelineQueueEnabled);
        await SetNumberSetting(connectionCredentials, "PlanningPreferencesCommandTimeoutPeriodMin", userPreferences.PlanningPreferences.CommandTimeoutPeriodMin, defaultPreferences.PlanningPreferences.CommandTimeoutPeriodMin);
        await SetTextSetting(connectionCredentials, "PlanningPreferencesPowerLoaderUser", userPreferences.PlanningPreferences.PowerLoaderUser);
        await SetTextSetting(connectionCredentials, "PlanningPreferencesClusterIcon", userPreferences.PlanningPreferences.ClusterIcon);
        await SetBooleanSetting(connectionCredentials, "PlanningPreferencesConcurrentUsers", userPreferences.PlanningPreferences.ConcurrentUsers);
        // Written as serialized JSON so that GetUserPreferences can restore it with
        // ParseJSONSetting of string array. For example, a list holding pdf and xlsx is stored as
        // ["pdf","xlsx"].
        await SetJSONSetting(connectionCredentials, "PlanningPreferencesProductFileExtensions", userPreferences.PlanningPreferences.ProductFileExtensions);
        await SetNumberSetting(connectionCredentials, "PlanningPreferencesProductFileSizeLimit", userPreferences.PlanningPreferences.ProductFileSizeLimit, defaultPreferences.PlanningPreferences.ProductFileSizeLimit);
        await SetBooleanSetting(connectionCredentials, "PlanningPreferencesPDTHighlightChangedValues", userPreferences.PlanningPreferences.PDTHighlightChangedValues);
        await SetTextSetting(connectionCredentials, "PlanningPreferencesPDTChangedValuesHighlightColor", userPreferences.PlanningPreferences.PDTChangedValuesHighlightColor);
        // The OData username and password are stored as TEXT rows through the same path as every
        // other text setting.
        await SetTextSetting(connectionCredentials, "ODataOptionsUsername", userPreferences.ODataOptions.Username);
        await SetTextSetting(connectionCredentials, "ODataOptionsPassword", userPreferences.ODataOptions.Password);
        await SetBooleanSetting(connectionCredentials, "SidebarPreferencesTreeViewDragAndDrop", userPreferences.SidebarPreferences.TreeViewDragAndDrop);
        await SetBooleanSetting(connectionCredentials, "SidebarPreferencesShowExistingDocumentsIcon", userPreferences.SidebarPreferences.ShowExistingDocumentsIcon);
        await SetBooleanSetting(connectionCredentials, "SidebarPreferencesExport", userPreferences.SidebarPreferences.Export);
        await SetBooleanSetting(connectionCredentials, "SidebarPreferencesExportWithReadRights", userPreferences.SidebarPreferences.ExportWithReadRights);
        await SetBooleanSetting(connectionCredentials, "SidebarPreferencesImport", userPreferences.SidebarPreferences.Import);
        await SetBooleanSetting(connectionCredentials, "SidebarPreferencesAddFactory", userPreferences.SidebarPreferences.AddFactory);
        await SetBooleanSetting(connectionCredentials, "SidebarPreferencesAddProduct", userPreferences.SidebarPreferences.AddProduct);
        await SetBooleanSetting(connectionCredentials, "SidebarPreferencesCopyFactory", userPreferences.SidebarPreferences.CopyFactory);
        await SetBooleanSetting(connectionCredentials, "SidebarPreferencesCopyProduct", userPreferences.SidebarPreferences.CopyProduct);
        await SetBooleanSetting(connectionCredentials, "SidebarPreferencesDeleteFactory", userPreferences.SidebarPreferences.DeleteFactory);
        await SetBooleanSetting(connectionCredentials, "SidebarPreferencesDeleteProduct", userPreferences.SidebarPreferences.DeleteProduct);
        await SetBooleanSetting(connectionCredentials, "SidebarPreferencesEditProperties", userPreferences.SidebarPreferences.EditProperties);
        await SetBooleanSetting(connectionCredentials, "SidebarPreferencesMoveFactory", userPreferences.SidebarPreferences.MoveFactory);
        await SetBooleanSetting(connectionCredentials, "SidebarPreferencesMoveProduct", userPreferences.SidebarPreferences.MoveProduct);
        await SetBooleanSetting(connectionCredentials, "SidebarPreferencesSendTemplate", userPreferences.SidebarPreferences.SendTemplate);
        await SetBooleanSetting(connectionCredentials, "SidebarPreferencesAddProductLine", userPreferences.SidebarPreferences.AddProductLine);
        await SetBooleanSetting(connectionCredentials, "SidebarPreferencesCopyProductLine", userPreferences.SidebarPreferences.CopyProductLine);
        await SetBooleanSetting(connectionCredentials, "SidebarPreferencesDeleteProductLine", userPreferences.SidebarPreferences.DeleteProductLine);
        await SetBooleanSetting(connectionCredentials, "SidebarPreferencesMoveProductLine", userPreferences.SidebarPreferences.MoveProductLine);
        await SetBooleanSetting(connectionCredentials, "SidebarPreferencesEditGlobalAttributes", userPreferences.SidebarPreferences.EditGlobalAttributes);
        await SetBooleanSetting(connectionCredentials, "SidebarPreferencesEditProductFiles", userPreferences.SidebarPreferences.EditProductFiles);
        await SetBooleanSetting(connectionCredentials, "SidebarPreferencesPowerload", userPreferences.SidebarPreferences.Powerload);
        await SetBooleanSetting(connectionCredentials, "SidebarPreferencesActions", userPreferences.SidebarPreferences.Actions);
        await SetBooleanSetting(connectionCredentials, "SidebarPreferencesFlexAction", userPreferences.SidebarPreferences.FlexAction);
        // The group order here follows the read switch. Order has no effect on the stored result,
        // because each call writes a different ID.
        await SetBooleanSetting(connectionCredentials, "ClusterPreferencesSave", userPreferences.ClusterPreferences.Save);
        await SetBooleanSetting(connectionCredentials, "ClusterPreferencesActions", userPreferences.ClusterPreferences.Actions);
        await SetBooleanSetting(connectionCredentials, "FactoryPreferencesSave", userPreferences.FactoryPreferences.Save);
        await SetBooleanSetting(connectionCredentials, "FactoryPreferencesActions", userPreferences.FactoryPreferences.Actions);
        await SetBooleanSetting(connectionCredentials, "ProductLinePreferencesComment", userPreferences.ProductLinePreferences.Comment);
        await SetBooleanSetting(connectionCredentials, "ProductLinePreferencesHyperlink", userPreferences.ProductLinePreferences.Hyperlink);
        await SetBooleanSetting(connectionCredentials, "ProductLinePreferencesSave", userPreferences.ProductLinePreferences.Save);
        await SetBooleanSetting(connectionCredentials, "ProductLinePreferencesAddProduct", userPreferences.ProductLinePreferences.AddProduct);
        await SetBooleanSetting(connectionCredentials, "ProductLinePreferencesCopyProduct", userPreferences.ProductLinePreferences.CopyProduct);
        await SetBooleanSetting(connectionCredentials, "ProductLinePreferencesDeleteProduct", userPreferences.ProductLinePreferences.DeleteProduct);
        await SetBooleanSetting(connectionCredentials, "ProductLinePreferencesExportProduct", userPreferences.ProductLinePreferences.ExportProduct);
        await SetBooleanSetting(connectionCredentials, "ProductLinePreferencesActions", userPreferences.ProductLinePreferences.Actions);
        await SetBooleanSetting(connectionCredentials, "ProductLinePreferencesFlexAction", userPreferences.ProductLinePreferences.FlexAction);
        await SetBooleanSetting(connectionCredentials, "ProductLinePreferencesFlexDrill", userPreferences.ProductLinePreferences.FlexDrill);
        await SetBooleanSetting(connectionCredentials, "ProductLinePreferencesFlexSearch", userPreferences.ProductLinePreferences.FlexSearch);
        await SetBooleanSetting(connectionCredentials, "ProductLinePreferencesMoveProduct", userPreferences.ProductLinePreferences.MoveProduct);
        await SetBooleanSetting(connectionCredentials, "ProductLinePreferencesResetLayout", userPreferences.ProductLinePreferences.ResetLayout);
        await SetBooleanSetting(connectionCredentials, "ProductLinePreferencesSaveLayout", userPreferences.ProductLinePreferences.SaveLayout);
        await SetBooleanSetting(connectionCredentials, "ProductLinePreferencesLoadLayout", userPreferences.ProductLinePreferences.LoadLayout);
        await SetBooleanSetting(connectionCredentials, "ProductLinePreferencesSendLayout", userPreferences.ProductLinePreferences.SendLayout);
        await SetBooleanSetting(connectionCredentials, "ProductLinePreferencesDeleteLayout", userPreferences.ProductLinePreferences.DeleteLayout);
        await SetBooleanSetting(connectionCredentials, "ProductLinePreferencesSendTemplate", userPreferences.ProductLinePreferences.SendTemplate);
        await SetBooleanSetting(connectionCredentials, "ProductLinePreferencesCancelDataChanges", userPreferences.ProductLinePreferences.CancelDataChanges);
        await SetBooleanSetting(connectionCredentials, "ProductLinePreferencesEditProductFiles", userPreferences.ProductLinePreferences.EditProductFiles);
        await SetBooleanSetting(connectionCredentials, "ProductLinePreferencesFillToEnd", userPreferences.ProductLinePreferences.FillToEnd);
        await SetBooleanSetting(connectionCredentials, "ProductLinePreferencesEditProperties", userPreferences.ProductLinePreferences.EditProperties);
        await SetBooleanSetting(connectionCredentials, "ProductPreferencesAdd", userPreferences.ProductPreferences.Add);
        await SetBooleanSetting(connectionCredentials, "ProductPreferencesComment", userPreferences.ProductPreferences.Comment);
        await SetBooleanSetting(connectionCredentials, "ProductPreferencesDistribute", userPreferences.ProductPreferences.Distribute);
        await SetBooleanSetting(connectionCredentials, "ProductPreferencesDivide", userPreferences.ProductPreferences.Divide);
        await SetBooleanSetting(connectionCredentials, "ProductPreferencesDesignMode", userPreferences.ProductPreferences.DesignMode);
        await SetBooleanSetting(connectionCredentials, "ProductPreferencesFill", userPreferences.ProductPreferences.Fill);
        await SetBooleanSetting(connectionCredentials, "ProductPreferencesHyperlink", userPreferences.ProductPreferences.Hyperlink);
        await SetBooleanSetting(connectionCredentials, "ProductPreferencesMultiply", userPreferences.ProductPreferences.Multiply);
        await SetBooleanSetting(connectionCredentials, "ProductPreferencesSave", userPreferences.ProductPreferences.Save);
        await SetBooleanSetting(connectionCredentials, "ProductPreferencesSubstract", userPreferences.ProductPreferences.Substract);
        await SetBooleanSetting(connectionCredentials, "ProductPreferencesActions", userPreferences.ProductPreferences.Actions);
        await SetBooleanSetting(connectionCredentials, "ProductPreferencesFlexAction", userPreferences.ProductPreferences.FlexAction);
        await SetBooleanSetting(connectionCredentials, "ProductPreferencesFlexDrill", userPreferences.ProductPreferences.FlexDrill);
        await SetBooleanSetting(connectionCredentials, "ProductPreferencesFlexSearch", userPreferences.ProductPreferences.FlexSearch);
        await SetBooleanSetting(connectionCredentials, "ProductPreferencesFormulaBar", userPreferences.ProductPreferences.FormulaBar);
        await SetBooleanSetting(connectionCredentials, "ProductPreferencesInputHelper", userPreferences.ProductPreferences.InputHelper);
        await SetBooleanSetting(connectionCredentials, "ProductPreferencesShowStatements", userPreferences.ProductPreferences.ShowStatements);
        await SetBooleanSetting(connectionCredentials, "ProductPreferencesDeleteValueSeries", userPreferences.ProductPreferences.DeleteValueSeries);
        await SetBooleanSetting(connectionCredentials, "ProductPreferencesDistributeWithRatio", userPreferences.ProductPreferences.DistributeWithRatio);
        await SetBooleanSetting(connectionCredentials, "ProductPreferencesEditValueSeries", userPreferences.ProductPreferences.EditValueSeries);
        await SetBooleanSetting(connectionCredentials, "ProductPreferencesSearchAndReplace", userPreferences.ProductPreferences.SearchAndReplace);
        await SetBooleanSetting(connectionCredentials, "ProductPreferencesExportToExcel", userPreferences.ProductPreferences.ExportToExcel);
        await SetBooleanSetting(connectionCredentials, "ProductPreferencesInsertValueSeries", userPreferences.ProductPreferences.InsertValueSeries);
        await SetBooleanSetting(connectionCredentials, "ProductPreferencesMoveValueSeries", userPreferences.ProductPreferences.MoveValueSeries);
        await SetBooleanSetting(connectionCredentials, "ProductPreferencesDeleteTimeID", userPreferences.ProductPreferences.DeleteTimeID);
        await SetBooleanSetting(connectionCredentials, "ProductPreferencesEditTimeID", userPreferences.ProductPreferences.EditTimeID);
        await SetBooleanSetting(connectionCredentials, "ProductPreferencesInsertTimeID", userPreferences.ProductPreferences.InsertTimeID);
        await SetBooleanSetting(connectionCredentials, "ProductPreferencesEditProductFiles", userPreferences.ProductPreferences.EditProductFiles);
        await SetBooleanSetting(connectionCredentials, "ProductPreferencesEditComment", userPreferences.ProductPreferences.EditComment);
        await SetBooleanSetting(connectionCredentials, "ProductPreferencesFillToTheEnd", userPreferences.ProductPreferences.FillToTheEnd);
        await SetBooleanSetting(connectionCredentials, "TabPreferencesOptions", userPreferences.TabPreferences.Options);
        await SetBooleanSetting(connectionCredentials, "TabPreferencesReloadTab", userPreferences.TabPreferences.ReloadTab);
        await SetBooleanSetting(connectionCredentials, "TabPreferencesExportTab", userPreferences.TabPreferences.ExportTab);
        await SetBooleanSetting(connectionCredentials, "TabPreferencesExportTabWithReadRights", userPreferences.TabPreferences.ExportTabWithReadRights);
        await SetBooleanSetting(connectionCredentials, "TabPreferencesImportTab", userPreferences.TabPreferences.ImportTab);
        await SetBooleanSetting(connectionCredentials, "TabPreferencesAddTab", userPreferences.TabPreferences.AddTab);
        await SetBooleanSetting(connectionCredentials, "TabPreferencesEditSQLCommandInTabs", userPreferences.TabPreferences.EditSQLCommandInTabs);
        await SetBooleanSetting(connectionCredentials, "TabPreferencesChangeCellFormat", userPreferences.TabPreferences.ChangeCellFormat);
        await SetBooleanSetting(connectionCredentials, "TabPreferencesChangeChartPosition", userPreferences.TabPreferences.ChangeChartPosition);
        await SetBooleanSetting(connectionCredentials, "TabPreferencesChangeFieldsWidth", userPreferences.TabPreferences.ChangeFieldsWidth);
        await SetBooleanSetting(connectionCredentials, "TabPreferencesChartGeneralOptions", userPreferences.TabPreferences.ChartGeneralOptions);
        await SetBooleanSetting(connectionCredentials, "TabPreferencesEditLabelsAlignment", userPreferences.TabPreferences.EditLabelsAlignment);
        await SetBooleanSetting(connectionCredentials, "TabPreferencesEditTotalsVisibility", userPreferences.TabPreferences.EditTotalsVisibility);
        await SetBooleanSetting(connectionCredentials, "TabPreferencesExportToExcel", userPreferences.TabPreferences.ExportToExcel);
        await SetBooleanSetting(connectionCredentials, "TabPreferencesToggleFieldList", userPreferences.TabPreferences.ToggleFieldList);
        await SetBooleanSetting(connectionCredentials, "TabPreferencesEditNumericFieldsFormat", userPreferences.TabPreferences.EditNumericFieldsFormat);
        await SetBooleanSetting(connectionCredentials, "TabPreferencesPivotGridGeneralOptions", userPreferences.TabPreferences.PivotGridGeneralOptions);
        await SetBooleanSetting(connectionCredentials, "TabPreferencesEditDataFieldsAggregationTypes", userPreferences.TabPreferences.EditDataFieldsAggregationTypes);
        await SetBooleanSetting(connectionCredentials, "TabPreferencesEditPivotGridFieldPanel", userPreferences.TabPreferences.EditPivotGridFieldPanel);
        await SetBooleanSetting(connectionCredentials, "TabPreferencesExportToPDF", userPreferences.TabPreferences.ExportToPDF);
        // TabPreferencesSaveLayout is written here rather than next to its neighbours in the read
        // switch. Only the ID matters, not the position.
        await SetBooleanSetting(connectionCredentials, "TabPreferencesSaveLayout", userPreferences.TabPreferences.SaveLayout);
        await SetBooleanSetting(connectionCredentials, "TabPreferencesPrivateLayouts", userPreferences.TabPreferences.PrivateLayouts);
        await SetBooleanSetting(connectionCredentials, "TabPreferencesMultipleLayouts", userPreferences.TabPreferences.MultipleLayouts);
        await SetBooleanSetting(connectionCredentials, "TabPreferencesUserEditPublicLayouts", userPreferences.TabPreferences.UserEditPublicLayouts);
        await SetBooleanSetting(connectionCredentials, "TabPreferencesUserEditCalculatedFields", userPreferences.TabPreferences.UserEditCalculatedFields);
        await SetBooleanSetting(connectionCredentials, "TabPreferencesUserEditConditionalFormatting", userPreferences.TabPreferences.UserEditConditionalFormatting);
        // Unlike the tab flags around it, this one is a text value and goes through
        // SetTextSetting.
        await SetTextSetting(connectionCredentials, "TabPreferencesFlexmonsterConditionalFormatting", userPreferences.TabPreferences.FlexmonsterConditionalFormatting);
        await SetBooleanSetting(connectionCredentials, "TabPreferencesSyncFlexmonsterConditionalFormatting", userPreferences.TabPreferences.SyncFlexmonsterConditionalFormatting);
        await SetBooleanSetting(connectionCredentials, "TabPreferencesSyncCalculatedFieldChanges", userPreferences.TabPreferences.SyncCalculatedFieldChanges);
        await SetBooleanSetting(connectionCredentials, "TabPreferencesEditCalculatedFieldsUserLayouts", userPreferences.TabPreferences.EditCalculatedFieldsUserLayouts);
        await SetBooleanSetting(connectionCredentials, "TabPreferencesEditConditionalFormattingUserLayouts", userPreferences.TabPreferences.EditConditionalFormattingUserLayouts);

        // Runs after all the writes, so the value read back is the command timeout just saved, or
        // the constant default if no row exists. Moving this above the writes would cache the
        // previous timeout. If the timeout write itself failed, the old stored value is what gets
        // cached.
        var bulkCopyTimeoutInMinutes = await GetCommandTimeoutInMinutes(connectionCredentials);
        // Keyed by the same credentials used for the writes, so only the cache entry for this
        // connection is refreshed.
        _dbCommandTimeoutCache.Set(connectionCredentials, bulkCopyTimeoutInMinutes);
    }

    /// <summary>
    /// Reads one row. A missing row yields defaultValue. An existing row is decoded as ValueInt !=
    /// 0 whatever defaultValue is, so 0 gives false and 1 gives true.
    /// </summary>
    public async Task<bool> GetBooleanSetting(ConnectionCredentials connectionCredentials, string settingId, bool defaultValue)
    {
        var setting = await GetSetting(connectionCredentials, settingId);
        return setting == null ? defaultValue : setting.ValueInt != 0;
    }

    /// <summary>
    /// Falls back to defaultValue both when the row is missing and when it exists with a null
    /// ValueText. An empty string is returned as it is.
    /// </summary>
    public async Task<string?> GetTextSetting(ConnectionCredentials connectionCredentials, string settingId, string? defaultValue)
    {
        var setting = await GetSetting(connectionCredentials, settingId);
        return setting?.ValueText ?? defaultValue;
    }

    /// <summary>
    /// Reads values written by SetStringSetting, which stores the raw string in ValueJSON. A raw
    /// value wrapped in double quotes is treated as a JSON string literal and deserialized, with
    /// the quote-trimmed text as the fallback if parsing fails. Anything else is returned
    /// untouched. For example, "abc" with its quotes yields abc through JSON parsing, while [1,2]
    /// comes back as those five characters.
    /// </summary>
    public async Task<string?> GetStringSetting(ConnectionCredentials connectionCredentials, string settingId, string defaultValue)
    {
        var setting = await GetSetting(connectionCredentials, settingId);
        // A missing row returns the caller's default before ValueJSON is looked at.
        if (setting == null)
        {
            return defaultValue;
        }
        var rawValue = setting.ValueJSON;
        // Both ends must be quotes. A value such as "abc without a closing quote is returned raw.
        bool isJSON = rawValue.StartsWith('\"') && rawValue.EndsWith('\"');
        // Trim removes every leading and trailing double quote, not just one pair. The trimmed
        // text is used only if deserialization fails.
        return isJSON ? ParseJSONSetting<string>(setting, rawValue.Trim('\"')) : rawValue;
    }

    /// <summary>
    /// An existing row returns its ValueInt even when it is 0 or negative, and only a missing row
    /// yields defaultValue. GetUserPreferences is stricter and rejects negative numbers.
    /// </summary>
    public async Task<long> GetNumberSetting(ConnectionCredentials connectionCredentials, string settingId, long defaultValue)
    {
        var setting = await GetSetting(connectionCredentials, settingId);
        return setting?.ValueInt ?? defaultValue;
    }

    /// <summary>
    /// One row read, then ParseJSONSetting chooses between the deserialized value and defaultValue.
    /// </summary>
    public async Task<T> GetJSONSetting<T>(ConnectionCredentials connectionCredentials, string settingId, T defaultValue)
    {
        var setting = await GetSetting(connectionCredentials, settingId);
        return ParseJSONSetting(setting, defaultValue);
    }

    /// <summary>
    /// Sends true as 1 and false as 0 with data type BOOLEAN. Returns false when the write threw
    /// and was logged.
    /// </summary>
    public async Task<bool> SetBooleanSetting(ConnectionCredentials connectionCredentials, string settingId, bool value)
    {
        var wasSuccessful = await TrySetSetting(
            connectionCredentials,
            new { SettingID = settingId, DataTypeCODE = "BOOLEAN", ValueInt = value ? 1 : 0 }
        );
        return wasSuccessful;
    }

    /// <summary>
    /// Sends the string unchanged in ValueText with data type TEXT. Null and empty strings are sent
    /// as they are.
    /// </summary>
    public async Task<bool> SetTextSetting(ConnectionCredentials connectionCredentials, string settingId, string value)
    {
        var wasSuccessful = await TrySetSetting(
            connectionCredentials,
            new { SettingID = settingId, DataTypeCODE = "TEXT", ValueText = value }
        );
        return wasSuccessful;
    }

    /// <summary>
    /// The caller's string lands in ValueJSON under data type JSON exactly as given, with no
    /// serialization step. GetStringSetting is the matching reader.
    /// </summary>
    public async Task<bool> SetStringSetting(ConnectionCredentials connectionCredentials, string settingId, string value)
    {
        // JSON without parsed value (e.g. for XSS)
        var wasSuccessful = await TrySetSetting(
            connectionCredentials,
            new { SettingID = settingId, DataTypeCODE = "JSON", ValueJSON = value }
        );
        return wasSuccessful;
    }

    /// <summary>
    /// Writes value, or defaultValue when value is null, as ValueInt under data type NUMBER. For
    /// example, null with a default of 30 writes 30. A value of 0 writes 0, because only null
    /// triggers the fallback.
    /// </summary>
    public async Task<bool> SetNumberSetting(ConnectionCredentials connectionCredentials, string settingId, long? value, long? defaultValue)
    {
        var wasSuccessful = await TrySetSetting(
            connectionCredentials,
            new { SettingID = settingId, DataTypeCODE = "NUMBER", ValueInt = value ?? defaultValue }
        );
        return wasSuccessful;
    }

    /// <summary>
    /// Serializes with Newtonsoft.Json before storing. A string becomes a quoted JSON literal, and
    /// a null value becomes the text null.
    /// </summary>
    public async Task<bool> SetJSONSetting<T>(ConnectionCredentials connectionCredentials, string settingId, T value)
    {
        var wasSuccessful = await TrySetSetting(
            connectionCredentials,
            new { SettingID = settingId, DataTypeCODE = "JSON", ValueJSON = JsonConvert.SerializeObject(value) }
        );
        return wasSuccessful;
    }

    /// <summary>
    /// Single-row lookup by ID through system.pGET_Setting. Every typed getter treats a null result
    /// as "no such setting" and substitutes its default.
    /// </summary>
    public async Task<TSettings?> GetSetting(ConnectionCredentials connectionCredentials, string settingId)
    {
        var setting = (
            await _clusterConnector.Get<TSettings>(connectionCredentials, "system.pGET_Setting", new { SettingID = settingId }).ToData()
        );
        return setting;
    }

    /// <summary>
    /// Central write path for every setter. The stored procedure system.pPOST_Setting receives
    /// whatever anonymous parameter object the setter built, so the value column sent (ValueInt,
    /// ValueText or ValueJSON) depends on the data type.
    /// </summary>
    private async Task<bool> TrySetSetting(ConnectionCredentials connectionCredentials, object parameters)
    {
        // Any exception from the call is caught, logged with Serilog and turned into false, so no
        // setter throws on a failed write. Callers that ignore the flag never learn of the
        // failure.
        try
        {
            await _clusterConnector.ExecuteAsync(connectionCredentials, "system.pPOST_Setting", parameters);
        }
        catch (Exception exc)
        {
            // The full exception object is passed, so the log keeps its type and stack trace
            // alongside the fixed message.
            Serilog.Log.Error(exc, "There was an error during saving of TSetting");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns defaultValue for a missing row or empty JSON. It also returns defaultValue when
    /// deserialization throws, after logging the raw JSON and the exception message. On success the
    /// deserialized value replaces the default. A stored JSON literal null deserializes to null for
    /// reference types, and the null-forgiving operator lets that through.
    /// </summary>
    private T ParseJSONSetting<T>(TSettings? setting, T defaultValue)
    {
        var result = defaultValue;
        if (setting == null || string.IsNullOrEmpty(setting.ValueJSON))
        {
            return result;
        }

        try
        {
            // Newtonsoft.Json throws when the text cannot be converted to T, for example an object
            // where a string array is expected. That lands in the catch below, and result still
            // holds defaultValue.
            result = JsonConvert.DeserializeObject<T>(setting.ValueJSON)!;
        }
        catch (Exception exc)
        {
            // Only exc.Message is written here, unlike TrySetSetting, which passes the exception
            // object to the logger.
            Serilog.Log.Error($"There was an error during parsing of JSON TSetting: {setting.ValueJSON}, probably due to type incompatibility. \n {exc.Message}");
        }
        return result;
    }


    /// <summary>
    /// A numeric version is formatted into dotted form, falling back to the current DBVersion when
    /// it is too short. Any other data type uses ValueText unless that is null or empty. For
    /// example, NUMBER 10203 becomes 1.2.3, a TEXT value of 2.1.0 is returned unchanged, and NUMBER
    /// 999 keeps the existing value.
    /// </summary>
    private string GetDBVersion(TSettings setting, UserPreferences userPreferences)
    {
        // Checked before the text branch, so a NUMBER row never falls through to its ValueText
        // even if that column also holds something.
        if (setting.DataTypeCODE == "NUMBER")
        {
            return FormatToReleaseVersion(setting.ValueInt) ?? userPreferences.DBVersion;
        }

        if (string.IsNullOrEmpty(setting.ValueText))
        {
            return userPreferences.DBVersion;
        }

        return setting.ValueText;
    }

    /// <summary>
    /// Splits the decimal digits from the right. The last two digits are the patch, the two before
    /// them the minor, and all remaining leading digits the major. Leading zeros are removed, and
    /// an empty part is shown as 0. Fewer than five digits returns null, so the caller keeps its
    /// default.
    /// </summary>
    private string? FormatToReleaseVersion(long version)
    {
        string formattedVersion = version.ToString();
        // Five digits is the shortest input that leaves at least one digit for the major part
        // after taking four for minor and patch.
        if (formattedVersion.Length < 5)
        {
            return null;
        }

        // Worked example for 10203: patch "03" becomes 3, minor from Substring(1, 2) is "02" and
        // becomes 2, major "1" stays 1, giving 1.2.3.
        string patch = formattedVersion[^2..].TrimStart('0');
        string minor = formattedVersion.Substring(formattedVersion.Length - 4, 2).TrimStart('0');
        string major = formattedVersion[..^4].TrimStart('0');
        // A part made only of zeros trims to empty and is replaced by 0. For example, 120005 gives
        // major 12, minor 00 turned into 0 and patch 05 turned into 5, so 12.0.5.
        patch = string.IsNullOrEmpty(patch) ? "0" : patch;
        minor = string.IsNullOrEmpty(minor) ? "0" : minor;
        major = string.IsNullOrEmpty(major) ? "0" : major;
        return $"{major}.{minor}.{patch}";
    }

    /// <summary>
    /// Reads the batch size with a constant fallback and narrows the long to int. It is used only
    /// by GetBulkCopyOptions.
    /// </summary>
    private async Task<int> GetBulkCopyBatchSize(ConnectionCredentials connectionCredentials)
    {
        var bulkCopyBatchSize = await GetNumberSetting(connectionCredentials, "IntegrationPreferencesBulkCopyBatchSize", Constants.ClusterConnector.BulkCopyBatchSize);
        return (int)bulkCopyBatchSize;
    }

    /// <summary>
    /// Used by GetCommandTimeoutInSeconds and by SaveUserPreferences, which caches the result. A
    /// missing row uses the constant default, and a stored value, including 0, is returned as it
    /// is.
    /// </summary>
    public async Task<int> GetCommandTimeoutInMinutes(ConnectionCredentials connectionCredentials)
    {
        var timeout = await GetNumberSetting(connectionCredentials, "PlanningPreferencesCommandTimeoutPeriodMin", Constants.ClusterConnector.CommandTimeoutInMin);
        return (int)timeout;
    }

    /// <summary>
    /// Converts minutes to seconds; for example, 5 minutes becomes 300.
    /// </summary>
    public async Task<int> GetCommandTimeoutInSeconds(ConnectionCredentials connectionCredentials)
    {
        var minutes = await GetCommandTimeoutInMinutes(connectionCredentials);
        return minutes * 60;
    }

    /// <summary>
    /// Same pattern as the command timeout, but for the integration timeout setting and its own
    /// constant fallback.
    /// </summary>
    public async Task<int> GetIntegrationTimeoutInMinutes(ConnectionCredentials connectionCredentials)
    {
        var timeout = await GetNumberSetting(connectionCredentials, "IntegrationPreferencesIntegrationTimeoutPeriodMin", Constants.ClusterConnector.IntegrationTimeoutInMin);
        return (int)timeout;
    }

    /// <summary>
    /// For example, 10 minutes gives 600 seconds. GetBulkCopyOptions uses this figure as its
    /// Timeout.
    /// </summary>
    public async Task<int> GetIntegrationTimeoutInSeconds(ConnectionCredentials connectionCredentials)
    {
        var minutes = await GetIntegrationTimeoutInMinutes(connectionCredentials);
        return minutes * 60;
    }

    /// <summary>
    /// Defaults to true, so a store with no row for this ID treats the scheduler as enabled. Only a
    /// row with ValueInt 0 turns it off.
    /// </summary>
    public async Task<bool> GetSchedulerEnabled(ConnectionCredentials connectionCredentials)
    {
        var enabled = await GetBooleanSetting(connectionCredentials, "IntegrationPreferencesSchedulerEnabled", true);
        return enabled;
    }

    /// <summary>
    /// Returns an empty string both when the row is missing and when its ValueText is null.
    /// </summary>
    public async Task<string?> GetSchedulerOwnerServer(ConnectionCredentials connectionCredentials)
    {
        var server = await GetTextSetting(connectionCredentials, "IntegrationPreferencesSchedulerOwnerServer", string.Empty);
        return server;
    }

    /// <summary>
    /// Same empty-string fallback when there is no row or the text is null.
    /// </summary>
    public async Task<string?> GetEtlLogLevel(ConnectionCredentials connectionCredentials)
    {
        var logLevel = await GetTextSetting(connectionCredentials, "IntegrationPreferencesEtlLogLevel", string.Empty);
        return logLevel;
    }

    /// <summary>
    /// Writes the same ID that GetSchedulerOwnerServer reads. The success flag from SetTextSetting
    /// is discarded, so a failed write shows only in the log.
    /// </summary>
    public async Task SetSchedulerOwnerServer(ConnectionCredentials connectionCredentials, string ownerServerName)
    {
        await SetTextSetting(connectionCredentials, "IntegrationPreferencesSchedulerOwnerServer", ownerServerName);
    }

    /// <summary>
    /// Reads the raw stored string, with quoted JSON strings unwrapped by GetStringSetting, and
    /// hands it to the parameters service. With no row, the service receives an empty string.
    /// </summary>
    public async Task<Parameter[]> GetPipelineGlobalParameters(ConnectionCredentials connectionCredentials)
    {
        var globalParameters = await GetStringSetting(connectionCredentials, "PipelineGlobalParameters", string.Empty);
        Parameter[] parameters = _parametersService.DeserializeParametersString(globalParameters);
        return parameters;
    }

    /// <summary>
    /// Counterpart of GetPipelineGlobalParameters. The serialized string is stored raw through
    /// SetStringSetting, and a later read returns the same text unless it is wrapped in double
    /// quotes.
    /// </summary>
    public async Task SetPipelineGlobalParameters(ConnectionCredentials connectionCredentials, Parameter[] globalParameters)
    {
        var globalParametersString = _parametersService.SerializeParameters(globalParameters);
        await SetStringSetting(connectionCredentials, "PipelineGlobalParameters", globalParametersString);
    }

    /// <summary>
    /// Builds the options from two separate reads, each its own database call. BatchSize comes from
    /// the bulk copy batch setting, and Timeout from the integration timeout converted to seconds.
    /// For example, a stored batch size of 5000 and an integration timeout of 10 minutes give
    /// BatchSize 5000 and Timeout 600.
    /// </summary>
    public async Task<BulkCopyOptions> GetBulkCopyOptions(ConnectionCredentials connectionCredentials)
    {
        BulkCopyOptions bulkCopyOptions = new()
        {
            BatchSize = await GetBulkCopyBatchSize(connectionCredentials),
            Timeout = await GetIntegrationTimeoutInSeconds(connectionCredentials)
        };
        return bulkCopyOptions;
    }

    /// <summary>
    /// Empty string when the row is missing or its text is null.
    /// </summary>
    public async Task<string?> GetODataUsername(ConnectionCredentials connectionCredentials)
    {
        var odataUsername = await GetTextSetting(connectionCredentials, "ODataOptionsUsername", string.Empty);
        return odataUsername;
    }

    /// <summary>
    /// Reads the password row with the same empty-string fallback as GetODataUsername.
    /// </summary>
    public async Task<string?> GetODataPassword(ConnectionCredentials connectionCredentials)
    {
        var odataPassword = await GetTextSetting(connectionCredentials, "ODataOptionsPassword", string.Empty);
        return odataPassword;
    }

    /// <summary>
    /// Defaults to true when no row exists, the same as GetSchedulerEnabled.
    /// </summary>
    public async Task<bool> GetPipelineQueueEnabled(ConnectionCredentials connectionCredentials)
    {
        var pipelineQueueEnabled = await GetBooleanSetting(connectionCredentials, "IntegrationPreferencesPipelineQueueEnabled", true);
        return pipelineQueueEnabled;
    }

    /// <summary>
    /// Unlike the other numeric helpers, this returns the long directly without narrowing it to
    /// int.
    /// </summary>
    public async Task<long> GetProductFileSizeLimitInMegabytes(ConnectionCredentials connectionCredentials)
    {
        return await GetNumberSetting(connectionCredentials, "PlanningPreferencesProductFileSizeLimit", Constants.Planning.ProductFileSizeLimitInMB);
    }

    /// <summary>
    /// Creates a new object on every call, so callers may change it freely without affecting later
    /// loads. Only ClusterThemeColor is taken from configuration here; every other member keeps the
    /// value the UserPreferences type starts it with.
    /// </summary>
    private UserPreferences GetDefaultUserPreferences()
    {
        return new UserPreferences() { ClusterThemeColor = _coreSettings.ThemeColor };
    }
}
