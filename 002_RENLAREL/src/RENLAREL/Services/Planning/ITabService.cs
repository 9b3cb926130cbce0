/*
 * Declares operations on tabs in a planning context: listing and fetching tabs and reading their
 * layouts, data rows, column names and available datasources. It also covers saving, copying,
 * moving and deleting tabs and layouts. Two sync methods handle layouts across tabs, one for pivot
 * and one for Flexmonster layouts; the Flexmonster formatting step works on Newtonsoft JObject
 * values.
 */
using Newtonsoft.Json.Linq;
using RENLAREL.Models;
using RENLAREL.Models.Planning;
using RENLAREL.Models.Planning.Enum;

namespace RENLAREL.Services.Planning
{
	public interface ITabService
	{
        Task<GetStoredProcedureResult<IReadOnlyCollection<Tab>>> GetTabs(ConnectionCredentials connectionCredentials, PlanningContext context);
		/// <summary>
		/// Unlike GetTabs, GetTab returns a nullable Tab directly rather than a result wrapper, so
		/// callers must handle a null Tab.
		/// </summary>
		Task<Tab?> GetTab(ConnectionCredentials connectionCredentials, PlanningContext context, string tabID);
		Task<GetStoredProcedureResult<IReadOnlyCollection<TabLayout>>> GetTabLayouts(ConnectionCredentials connectionCredentials, GetTabLayoutsModel getTabLayoutModel);
		/// <summary>
		/// Tab data comes back as rows of string-keyed dictionaries with untyped values, so the row
		/// shape is not fixed at compile time.
		/// </summary>
		Task<GetStoredProcedureResult<IReadOnlyCollection<IDictionary<string, object>>>> GetTabData(ConnectionCredentials connectionCredentials, GetTabDataModel model);
		Task<GetStoredProcedureResult<IReadOnlyCollection<EndUserObject>>> GetAvailableDatasources(ConnectionCredentials connectionCredentials, bool showAll);
        Task<ExecuteSqlCommandResult> PostTab(ConnectionCredentials connectionCredentials, Tab tab);
        Task<ExecuteSqlCommandResult> PostTabLayout(ConnectionCredentials connectionCredentials, Tab tab, TabLayout layout);
        Task<ExecuteSqlCommandResult> PostDefaultTabLayout(ConnectionCredentials connectionCredentials, Tab tab, string layoutJson);
		Task<ExecuteSqlCommandResult> PostTabParameterJSON(ConnectionCredentials connectionCredentials, Tab tab, string parameterJSON);
        Task<ExecuteSqlCommandResult> CopyTab(ConnectionCredentials connectionCredentials, CopyTabModel model);
        Task<ExecuteSqlCommandResult> MoveTab(ConnectionCredentials connectionCredentials, MoveTabModel tab);
        Task<ExecuteSqlCommandResult> DeleteTab(ConnectionCredentials connectionCredentials, DeleteTabModel model);
		Task<ExecuteSqlCommandResult> DeleteTabLayout(ConnectionCredentials connectionCredentials, DeleteTabLayout model);

		Task SyncPivotTabLayouts(ConnectionCredentials connectionCredentials, SyncTabLayoutsModel syncTabLayoutsModel);
		Task SyncFlexmonsterTabLayouts(ConnectionCredentials connectionCredentials, SyncTabLayoutsModel syncTabLayoutsModel);
		/// <summary>
		/// This is the only synchronous member. It takes no credentials, so it works on the updated
		/// layout and the layout to synchronize alone and returns a JObject.
		/// </summary>
		JObject SyncFlexmonsterConditionalFormatting(JObject updatedLayout, JObject layoutToSynchronize);

		Task<GetStoredProcedureResult<IReadOnlyCollection<string>>> GetTabColumnNames(ConnectionCredentials connectionCredentials, GetTabDataModel model);
	}
}
