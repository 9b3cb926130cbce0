/*
 * Declares module management against one database connection. A module is addressed by its id, and
 * its content items are addressed by module id and content id. Modules and content can be read,
 * posted, renamed, copied and deleted, and content can also be reordered, committed as a version
 * and have its history read. Modules can be listed as a tree, by source system and type, as
 * installed, or for data providing. They can also be activated or deactivated and imported from a
 * content server list or a JSON model.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using RENLAREL.Models;
using RENLAREL.Models.Modules;
using RENLAREL.Models.Modules.ContentServer;

namespace RENLAREL.Services
{
	public interface IModuleService
	{
		Task<GetStoredProcedureResult<Module>> GetModule(ConnectionCredentials connectionCredentials, string moduleId);
		/// <summary>
		/// Module renaming takes source and target ids directly, while content renaming takes an
		/// EditModuleContent model.
		/// </summary>
		Task<ExecuteSqlCommandResult> RenameModule(ConnectionCredentials connectionCredentials, string sourceModuleId, string targetModuleId);
		Task<ExecuteSqlCommandResult> PostModule(ConnectionCredentials connectionCredentials, Module module);
		Task<GetStoredProcedureResult<ModuleContent>> GetModuleContent(ConnectionCredentials connectionCredentials, string moduleId, string contentId);
		Task<ExecuteSqlCommandResult> PostModuleContent(ConnectionCredentials connectionCredentials, ModuleContent content);
		Task<ExecuteSqlCommandResult> ReorderModuleContent(ConnectionCredentials connectionCredentials, ModuleContent content);
		Task<ExecuteSqlCommandResult> CommitModuleContentVersion(ConnectionCredentials connectionCredentials, ModuleContent content);
		Task<GetStoredProcedureResult<IReadOnlyCollection<ModuleTreeView>>> GetModuleTree(ConnectionCredentials connectionCredentials);
		/// <summary>
		/// Tree nodes come back as a plain enumerable, whereas GetModuleTree wraps its rows in a
		/// result type.
		/// </summary>
		Task<IEnumerable<ModuleTreeViewNode>> GetModuleTreeViewNodes(ConnectionCredentials connectionCredentials);
		Task<ContentServerModuleList> FetchModulesFromContentServer(string lang);
		Task ImportModulesFromContentServer(ConnectionCredentials connectionCredentials, ImportModules importModules, string lang);
		Task<ExecuteSqlCommandResult> DeleteModule(ConnectionCredentials connectionCredentials, string moduleId);
		Task<ExecuteSqlCommandResult> DeleteModuleContent(ConnectionCredentials connectionCredentials, string moduleId, string contentId);
		Task ImportModulesFromJson(ConnectionCredentials connectionCredentials, ImportJsonModule importModule);
		Task<GetStoredProcedureResult<IReadOnlyCollection<ModuleContentVersion>>> GetContentHistory(ConnectionCredentials connectionCredentials, string moduleId, string contentId);
		Task<ExecuteSqlCommandResult> CopyModule(ConnectionCredentials connectionCredentials, CopyModule copyModule);
		Task<ExecuteSqlCommandResult> CopyModuleContent(ConnectionCredentials connectionCredentials, CopyModuleContent copyModuleContent);
		Task<ExecuteSqlCommandResult> RenameModuleContent(ConnectionCredentials connectionCredentials, EditModuleContent editModuleContent);
		Task ActivateModule(ConnectionCredentials connectionCredentials, ActivateModule activateModule);
		/// <summary>
		/// Deactivation reuses the ActivateModule model type.
		/// </summary>
		Task DeactivateModule(ConnectionCredentials connectionCredentials, ActivateModule deactivateModule);
		/// <summary>
		/// The module list calls return a mutable List rather than the read-only collections used
		/// elsewhere.
		/// </summary>
		Task<List<Module>> GetModules(ConnectionCredentials connectionCredentials, string sourceSystem, string sourceType);
		Task<List<Module>> GetInstalledModules(ConnectionCredentials connectionCredentials);
		Task<List<Module>> GetModulesForDataProviding(ConnectionCredentials connectionCredentials);
	}
}
