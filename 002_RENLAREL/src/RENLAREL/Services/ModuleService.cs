/*
 * Manages modules and their contents, which are stored in the database and read and written only
 * through named stored procedures on the cluster connector. Reads return single rows or a flat
 * module/content list, which GetModuleTreeViewNodes groups into one node per module with its
 * contents as children; most of the other queries and the activation code start from that tree.
 * Imports, whether from a JSON package or from the content server, post the module row first, then
 * each content with a running OrderIndex, and then optionally activate it. Activation runs each
 * content's install script in ascending OrderIndex and deactivation runs the uninstall scripts in
 * descending OrderIndex, and both store the new installed flag back through PostModuleContent. The
 * class keeps no state of its own beyond the injected services.
 */
using RENLAREL.Exceptions;
using RENLAREL.Models;
using RENLAREL.Models.Integration;
using RENLAREL.Models.Modules;
using RENLAREL.Models.Modules.ContentServer;
using RENLAREL.Services.DatabaseSettings;
using Serilog;

namespace RENLAREL.Services;

public class ModuleService : IModuleService
{
    /// <summary>
    /// Runs the module procedures, builds connection strings and runs install and uninstall scripts
    /// for activation.
    /// </summary>
    private readonly IContentServerService _contentServerService;
    private readonly IClusterConnector _clusterConnector;
    /// <summary>
    /// Supplies the integration timeout used for each activation or deactivation script.
    /// </summary>
    private readonly IUserPreferenceService _userPreferenceService;
    private readonly Services.DatabaseSettings.IConnectorService _connectorService;
    /// <summary>
    /// Supplies the user that is passed along when an install script runs.
    /// </summary>
    private readonly IWindowsService _windowsService;
    /// <summary>
    /// Supplies the app version that is sent with every module list request to the content server.
    /// </summary>
    private readonly IAppInfoService _appInfoService;

    public ModuleService(
        IContentServerService contentServerService,
        IClusterConnector clusterConnector,
        IUserPreferenceService userPreferenceService,
        Services.DatabaseSettings.IConnectorService connectorService,
        IWindowsService windowsService,
        IAppInfoService appInfoService)
    {
        _contentServerService = contentServerService;
        _clusterConnector = clusterConnector;
        _userPreferenceService = userPreferenceService;
        _connectorService = connectorService;
        _windowsService = windowsService;
        _appInfoService = appInfoService;
    }

    #region GET
    /// <summary>
    /// GET results in a specific Module
    /// </summary>
    /// <returns>Full Module</returns>
    public async Task<GetStoredProcedureResult<Module>> GetModule(ConnectionCredentials connectionCredentials, string moduleId)
    {
        // Calls system.spGET_Module with ModuleID only; the caller gets the connector's result
        // wrapper as is, and reads the module from its Data.
        var result = await _clusterConnector.Get<Module>(
            connectionCredentials,
            "system.spGET_Module",
            new { ModuleID = moduleId });

        return result;
    }

    /// <summary>
    /// GET results in a content of a module
    /// </summary>
    /// <returns>Module Content</returns>
    public async Task<GetStoredProcedureResult<ModuleContent>> GetModuleContent(ConnectionCredentials connectionCredentials, string moduleId, string contentId)
    {
        // Both keys go to system.spGET_Content. Activation and deactivation read the content's
        // scripts and its current IsInstalled flag through this call.
        var result = await _clusterConnector.Get<ModuleContent>(
            connectionCredentials,
            "system.spGET_Content",
            new { ModuleID = moduleId, ContentID = contentId });

        return result;
    }

    public async Task<ContentServerModuleList> FetchModulesFromContentServer(string lang)
    {
        // The app version goes into the request with the language, next to the route module/list.
        var appVersion = _appInfoService.GetAppVersion();

        var result = await _contentServerService.FetchFromContentServer<ContentServerModuleList>(
            "module/list", lang, appVersion);

        return result;
    }

    public async Task ImportModulesFromContentServer(
        ConnectionCredentials connectionCredentials,
        ImportModules importModules,
        string lang)
    {
        // Downloads go through route module/download, and each package is keyed by
        // ModuleVersionKey. Every package the content server service hands back goes to the
        // private ImportModulesFromJson overload together with the caller's ActivateOptions. That
        // overload decides per module whether the authorization is passed on.
        await _contentServerService.ImportFromContentServer<ContentServerModuleMetadata, ContentServerModulePackage>(
            connectionCredentials,
            downloadApiRoute: "module/download",
            lang,
            importModules.Modules,
            module => module.ModuleVersionKey,
            async (credentials, modulePackage) =>
            {
                await this.ImportModulesFromJson(credentials, modulePackage, importModules.ActivateOptions);
            });
    }

    /// <summary>
    /// GET results in a tree view of the modules
    /// </summary>
    /// <returns>List of modules with contents</returns>
    public async Task<GetStoredProcedureResult<IReadOnlyCollection<ModuleTreeView>>> GetModuleTree(ConnectionCredentials connectionCredentials)
    {
        // Gets one flat row per module/content pair from system.spGET_ModuleTree with no
        // parameters. GetModuleTreeViewNodes turns these rows into a tree.
        var result = await _clusterConnector.GetCollection<ModuleTreeView>(
            connectionCredentials,
            "system.spGET_ModuleTree",
            new { });

        return result;
    }

    /// <summary>
    /// GET results in a custom tree view of the modules
    /// </summary>
    /// <returns>List of module tree nodes with children</returns>
    public async Task<IEnumerable<ModuleTreeViewNode>> GetModuleTreeViewNodes(ConnectionCredentials connectionCredentials)
    {
        // Every caller of the tree (the installed, activated and data-providing queries and
        // GetContentIDsFromModule) re-reads the whole tree from the database on each call.
        var moduleTreeViewResult = await GetModuleTree(connectionCredentials);
        var modules = moduleTreeViewResult.Data;

        // Groups the rows by the pair of ModuleID and ModuleType. A module that shows up with two
        // types would therefore give two nodes with the same Id.
        var moduleGroups = modules.ToLookup(n => new { n.ModuleID, n.ModuleType });

        // Builds one parent node per group with its contents as children. For example, rows (A,
        // c1), (A, c2) and (B, empty ContentID) give node A with children A_c1 and A_c2, and node
        // B with no children. The child Id joins module and content with an underscore, so it is
        // unique within the tree.
        return moduleGroups.Select(module => new ModuleTreeViewNode
        {
            Text = module.Key.ModuleID,
            Id = module.Key.ModuleID,
            ModuleID = module.Key.ModuleID,
            HasChildren = true,
            Type = module.Key.ModuleType,
            DataUrlField = "",
            Expanded = false,
            Items = module
                .Where(content => !string.IsNullOrEmpty(content.ContentID))
                .Select((content, index) => new ModuleTreeViewNode
                {
                    Text = content.ContentID,
                    Id = module.Key.ModuleID + "_" + content.ContentID,
                    ModuleID = module.Key.ModuleID,
                    ContentID = content.ContentID,
                    OrderIndex = content.OrderIndex,
                    IsInstalled = content.IsInstalled,
                    OldVersionIsInstalled = content.OldVersionIsInstalled,
                    HasChildren = false,
                    Type = content.ContentType,
                    DataUrlField = "",
                    Expanded = false
                })
                .ToArray()
        });
    }

    /// <summary>
    /// Import a Module with all its contents from JSON
    /// </summary>
    /// <returns></returns>
    public async Task ImportModulesFromJson(
        ConnectionCredentials connectionCredentials,
        ImportJsonModule importModule)
    {
        // Only the first module in the package is imported and any further entries are ignored. An
        // empty module array makes the call return without writing anything.
        var moduleDetails = importModule.ModulePackage.Module.FirstOrDefault();
        if (moduleDetails == null)
        {
            return;
        }

        var module = new Module()
        {
            ModuleID = moduleDetails.ModuleName,
            ModuleType = moduleDetails.ModuleType,
            AdminRequired = moduleDetails.AdminRequired,
            Description = moduleDetails.ModuleDescription,
            Version = moduleDetails.ModuleVersion,
            DescriptionURL = moduleDetails.DescriptionURL,
        };

        // OrderIndex counts from 1 in package order, so three contents get 1, 2 and 3. Contents
        // are posted one at a time, in that order.
        var index = 1;

        // The module row is posted before any of its contents.
        await ImportModule(connectionCredentials, module);

        foreach (var content in moduleDetails.ModuleContent)
        {
            var moduleContent = new ModuleContent()
            {
                ModuleID = module.ModuleID,
                ContentID = content.ContentName,
                ContentType = content.ContentType,
                TechnicalType = content.TechnicalType,
                Description = content.ContentDescription,
                OrderIndex = index++,
                ContentSQL = content.ContentValue,
                ContentUninstallSQL = content.ContentDelete,
                IsInstalled = null,
                Version = 1
            };
            await PostModuleContent(connectionCredentials, moduleContent);
        }

        // Activation only runs when options are given and ActivationEnabled is set. The caller's
        // ActivateModule object is passed on unchanged, including its ModuleID, ContentID and
        // Authorization.
        if (importModule.ActivateModule != null && importModule.ActivateModule.ActivationEnabled)
        {
            await ActivateModule(connectionCredentials, importModule.ActivateModule);
        }
    }

    /// <summary>
    /// Import a module with all its contents from JSON
    /// </summary>
    /// <returns></returns>
    private async Task ImportModulesFromJson(
        ConnectionCredentials connectionCredentials,
        ContentServerModulePackage package,
        ActivateModule? activateModule)
    {
        // Works like the public overload, except that each content's Description is set to an
        // empty string and the activation request is built from the imported module.
        var moduleDetails = package.Module.FirstOrDefault();
        if (moduleDetails == null)
        {
            return;
        }

        var module = new Module()
        {
            ModuleID = moduleDetails.ModuleName,
            ModuleType = moduleDetails.ModuleType,
            Description = moduleDetails.ModuleDescription,
            Version = moduleDetails.ModuleVersion,
            AdminRequired = moduleDetails.AdminRequired,
            DescriptionURL = moduleDetails.DescriptionURL,
        };

        var index = 1;

        await ImportModule(connectionCredentials, module);

        foreach (var content in moduleDetails.ModuleContent)
        {
            var moduleContent = new ModuleContent
            {
                ModuleID = moduleDetails.ModuleName,
                ContentID = content.ContentName,
                ContentType = content.ContentType,
                TechnicalType = content.TechnicalType,
                Description = string.Empty,
                OrderIndex = index++,
                ContentSQL = content.ContentValue,
                ContentUninstallSQL = content.ContentDelete,
                IsInstalled = null,
                Version = 1
            };
            await PostModuleContent(connectionCredentials, moduleContent);
        }

        // A new ActivateModule is built with the imported module's ID and no ContentID, so every
        // content of the module is activated. The caller's authorization is only passed on when
        // the module has AdminRequired; otherwise the default connection string is used.
        if (activateModule != null && activateModule.ActivationEnabled)
        {
            await ActivateModule(connectionCredentials, new ActivateModule
            {
                ModuleID = module.ModuleID,
                Authorization = module.AdminRequired ? activateModule.Authorization : null
            });
        }
    }
    #endregion

    #region POST
    /// <summary>
    /// Import module structure
    /// </summary>
    /// <returns></returns>
    private async Task<ExecuteSqlCommandResult?> ImportModule(ConnectionCredentials connectionCredentials, Module module)
    {
        // Used by both import paths. Unlike PostModule, it also sends the module Version.
        var result = await _clusterConnector.ExecuteAsync(
            connectionCredentials,
            "system.spPOST_Module",
            new
            {
                module.ModuleID,
                module.ModuleType,
                module.Description,
                module.Version,
                module.AdminRequired,
                module.DescriptionURL
            });

        return result;
    }

    /// <summary>
    /// Import module content to module
    /// </summary>
    /// <returns></returns>
    public async Task<ExecuteSqlCommandResult?> PostModuleContent(ConnectionCredentials connectionCredentials, ModuleContent content)
    {
        // All fields are sent, so this call serves reordering, committing a version and storing
        // the installed flag after activation or deactivation. IsInstalled becomes 1, 0 or null
        // through ConvertFlag.
        var result = await _clusterConnector.ExecuteAsync(
            connectionCredentials,
            "system.spPOST_Content",
            new
            {
                content.ModuleID,
                content.ContentID,
                content.ContentType,
                content.TechnicalType,
                content.Description,
                content.OrderIndex,
                content.ContentSQL,
                content.ContentUninstallSQL,
                content.VersionComment,
                IsInstalled = ConvertFlag(content.IsInstalled)
            });

        return result;
    }

    /// <summary>
    /// Import a new module
    /// </summary>
    /// <returns>Module</returns>
    public async Task<ExecuteSqlCommandResult?> PostModule(ConnectionCredentials connectionCredentials, Module module)
    {
        // Sends the module fields to system.spPOST_Module without a Version parameter.
        var result = await _clusterConnector.ExecuteAsync(
            connectionCredentials,
            "system.spPOST_Module",
            new
            {
                module.ModuleID,
                module.ModuleType,
                module.Description,
                module.AdminRequired,
                module.DescriptionURL
            });

        return result;
    }
    #endregion

    #region PUT

    /// <summary>
    /// Renames a content and thus moving its all version with it, ModuleID & ContentID need to be filled in
    /// </summary>
    /// <returns></returns>
    public async Task<ExecuteSqlCommandResult?> RenameModuleContent(ConnectionCredentials connectionCredentials, EditModuleContent editModuleContent)
    {
        // The new ContentID is taken from the embedded ModuleContent, and the old one comes from
        // SourceContentID.
        var result = await _clusterConnector.ExecuteAsync(
            connectionCredentials,
            "system.spMOVE_Content",
            new
            {
                editModuleContent.ModuleContent.ModuleID,
                Source_ContentID = editModuleContent.SourceContentID,
                Target_ContentID = editModuleContent.ModuleContent.ContentID,
            });

        return result;
    }

    /// <summary>
    /// OrderIndex update for ModuleContent
    /// </summary>
    /// <returns></returns>
    public async Task<ExecuteSqlCommandResult?> ReorderModuleContent(ConnectionCredentials connectionCredentials, ModuleContent content)
    {
        // Reposts the whole content through system.spPOST_Content, so every field of the object is
        // sent, not just OrderIndex, and IsInstalled goes through ConvertFlag as usual.
        var result = await PostModuleContent(connectionCredentials, content);
        return result;
    }

    /// <summary>
    /// Updates ModuleContent with a new version
    /// </summary>
    /// <returns></returns>
    public async Task<ExecuteSqlCommandResult?> CommitModuleContentVersion(ConnectionCredentials connectionCredentials, ModuleContent content)
    {
        //This will cause inserting a new version
        content.IsInstalled = false;

        // The content object passed in by the caller is changed: its IsInstalled flag stays false
        // after this call.
        var result = await PostModuleContent(connectionCredentials, content);
        return result;
    }
    #endregion


    #region DELETE
    /// <summary>
    /// Delete a specific module and all its contents
    /// </summary>
    /// <returns>{ deleted: moduleId }</returns>
    public async Task<ExecuteSqlCommandResult?> DeleteModule(ConnectionCredentials connectionCredentials, string moduleId)
    {
        // Sends only the module ID to system.spDELETE_Module and returns the connector result
        // unchanged.
        var deleteResult = await _clusterConnector.ExecuteAsync(
            connectionCredentials,
            "system.spDELETE_Module",
            new { ModuleID = moduleId });

        return deleteResult;
    }

    /// <summary>
    /// Delete a specific module content with all its versions
    /// </summary>
    /// <returns>{ deleted: moduleId, contentId }</returns>
    public async Task<ExecuteSqlCommandResult?> DeleteModuleContent(ConnectionCredentials connectionCredentials, string moduleId, string contentId)
    {
        // Sends the module and content IDs to system.spDELETE_Content and returns the connector
        // result unchanged.
        var deleteResult = await _clusterConnector.ExecuteAsync(
            connectionCredentials,
            "system.spDELETE_Content",
            new { ModuleID = moduleId, ContentID = contentId });

        return deleteResult;
    }
    #endregion

    #region HISTORY
    /// <summary>
    /// Returns version history of a content with all its versions and upload information
    /// </summary>
    /// <returns>Content with history</returns>
    public async Task<GetStoredProcedureResult<IReadOnlyCollection<ModuleContentVersion>?>> GetContentHistory(ConnectionCredentials connectionCredentials, string moduleId, string contentId)
    {
        // Uses the same ModuleID and ContentID keys as GetModuleContent, but gets a collection
        // from system.spGET_ContentHistory.
        var result = await _clusterConnector
            .GetCollection<ModuleContentVersion>(
                connectionCredentials,
                "system.spGET_ContentHistory",
                new { ModuleID = moduleId, ContentID = contentId });

        return result; 
    }
    #endregion

    /// <summary>
    /// COPY module structure
    /// </summary>
    /// <returns></returns>
    public async Task<ExecuteSqlCommandResult?> CopyModule(ConnectionCredentials connectionCredentials, CopyModule copyModule)
    {
        // Maps the source and target module IDs onto the Source_ and Target_ parameters of
        // system.spCOPY_Module.
        var result = await _clusterConnector.ExecuteAsync(
            connectionCredentials,
            "system.spCOPY_Module",
            new
            {
                Source_ModuleID = copyModule.SourceModuleID,
                Target_ModuleID = copyModule.TargetModuleID,
            });

        return result;
    }

    /// <summary>
    /// COPY module content to module
    /// </summary>
    /// <returns></returns>
    public async Task<ExecuteSqlCommandResult?> CopyModuleContent(ConnectionCredentials connectionCredentials, CopyModuleContent copyModuleContent)
    {
        // Sends all four IDs, so a content can be copied into another module under a new
        // ContentID.
        var result = await _clusterConnector.ExecuteAsync(
            connectionCredentials,
            "system.spCOPY_Content",
            new
            {
                Source_ModuleID = copyModuleContent.SourceModuleID,
                Source_ContentID = copyModuleContent.SourceContentID,
                Target_ModuleID = copyModuleContent.TargetModuleID,
                Target_ContentID = copyModuleContent.TargetContentID,
            });

        return result;
    }

    /// <summary>
    /// Rename module structure
    /// </summary>
    /// <returns></returns>
    public async Task<ExecuteSqlCommandResult?> RenameModule(ConnectionCredentials connectionCredentials, string sourceModuleId, string targetModuleId)
    {
        // Sends the source and target module IDs to system.spMOVE_Module.
        var result = await _clusterConnector.ExecuteAsync(
            connectionCredentials,
            "system.spMOVE_Module",
            new
            {
                Source_ModuleID = sourceModuleId,
                Target_ModuleID = targetModuleId,
            });

        return result;
    }

    /// <summary>
    /// Installs either the single content named by ContentID or, if it is empty, every content of
    /// the module in ascending OrderIndex. The contents run one after another, and the first
    /// failure stops the loop with a RenlarelException. Contents that were already activated stay
    /// marked as installed.
    /// </summary>
    public async Task ActivateModule(ConnectionCredentials connectionCredentials, ActivateModule activateModule)
    {
        var moduleContents = string.IsNullOrEmpty(activateModule.ContentID)
            ? await GetContentIDsFromModule(connectionCredentials, activateModule.ModuleID)
            : new List<string> { activateModule.ContentID };

        // An unknown module or a module without contents makes this a no-op, and no timeout or
        // connection string is read.
        if (!moduleContents.Any())
        {
            return;
        }

        // The timeout and connection string are read once and shared by every content in the loop.
        var timeoutInSec = await _userPreferenceService.GetIntegrationTimeoutInSeconds(connectionCredentials);
        var connectionString = GetConnectionString(connectionCredentials, activateModule);

        foreach (var contentId in moduleContents)
        {
            await ActivateContent(connectionCredentials, activateModule, contentId, connectionString, timeoutInSec);
        }
    }

    /// <summary>
    /// Starts database uninstallation code of each module content of the module from the highest order index to the lowest
    /// </summary>
    public async Task DeactivateModule(ConnectionCredentials connectionCredentials, ActivateModule activateModule)
    {
        // Passing false reverses the order, so contents with OrderIndex 1, 2 and 3 are uninstalled
        // as 3, 2, 1.
        var moduleContents = string.IsNullOrEmpty(activateModule.ContentID)
            ? await GetContentIDsFromModule(connectionCredentials, activateModule.ModuleID, false)
            : new List<string> { activateModule.ContentID };

        if (!moduleContents.Any())
        {
            return;
        }

        var timeoutInSec = await _userPreferenceService.GetIntegrationTimeoutInSeconds(connectionCredentials);
        var connectionString = GetConnectionString(connectionCredentials, activateModule);

        foreach (var contentId in moduleContents)
        {
            // Only the module ID is passed on, and the uninstall script itself runs without
            // authorization or user; only the connection string built here uses the authorization.
            await DeactivateContent(connectionCredentials, activateModule.ModuleID, contentId, connectionString, timeoutInSec);
        }
    }

    /// <summary>
    /// Returns all activated modules of the given source system which type is integration, ordered and distinct by module id
    /// </summary>
    public async Task<List<Module>> GetModules(ConnectionCredentials connectionCredentials, string sourceSystem, string sourceType)
    {
        // If anything in the try block throws, only the message is logged, and modules is still
        // null at the return.
        List<Module>? modules = null;
        try
        {
            var localSourceSystems = await _connectorService.GetLocalSourceSystems(connectionCredentials);

            // Finds the local source system with a matching ShortName and SourceType; its Modules
            // list defines which module IDs are accepted. If no such system exists, the list is
            // empty and the result is empty.
            var integrationModules = localSourceSystems
                .FirstOrDefault(s => s.ShortName == sourceSystem && s.SourceType == sourceType)?.Modules ?? new List<Module>();

            var activatedModules = await GetActivatedModules(connectionCredentials);

            if (!activatedModules.Any())
            {
                return new List<Module>();
            }

            // Keeps activated modules whose type is exactly "integration" and whose ID is in the
            // source system's list.
            var installedIntegrationModules = activatedModules.Where(module => module.ModuleType == "integration"
                && integrationModules.Any(integrationModule => integrationModule.ModuleID == module.ModuleID));

            // Sorts by ModuleID and keeps the first module for each ID.
            modules = installedIntegrationModules.OrderBy(module => module.ModuleID).DistinctBy(module => module.ModuleID).ToList();
        }
        catch (Exception ex)
        {
            Log.Error("Error in method GetModules(): " + ex.Message);
        }

        return modules;
    }


    /// <summary>
    /// Returns all installed, regardless of plugin type in the RENLAREL database
    /// </summary>
    public async Task<List<Module>> GetInstalledModules(ConnectionCredentials connectionCredentials)
    {
        var modules = new List<Module>();
        // Every module in the tree is included, whatever the install state of its contents. Each
        // one costs an extra GetModule round trip.
        var moduleNodes = await GetModuleTreeViewNodes(connectionCredentials);

        foreach (var moduleNode in moduleNodes)
        {
            var moduleResult = await GetModule(connectionCredentials, moduleNode.ModuleID);
            // Only the wrapper is checked for null; its Data is added as it comes back.
            if (moduleResult is not null)
            {
                modules.Add(moduleResult.Data);
            }
        }

        return modules;
    }

    /// <summary>
    /// Returns all installed modules, which subscribes to other integration modules for outbound communication
    /// Note: These modules must contain PowerShell Sync Agent event
    /// </summary>
    public async Task<List<Module>> GetModulesForDataProviding(ConnectionCredentials connectionCredentials)
    {
        var modules = new List<Module>();
        var moduleNodes = await GetModuleTreeViewNodes(connectionCredentials);

        foreach (var moduleNode in moduleNodes)
        {
            // Matches the prefix "agent.psync" in any letter case, and the matching content's flag
            // must equal 1. One installed matching content is enough to include the module.
            var subscribesToIntegration = moduleNode.Items.Any(content => content.ContentID.ToLowerInvariant().StartsWith("agent.psync")
                                                                          && content.IsInstalled == 1);
            if (subscribesToIntegration)
            {
                var moduleResult = await GetModule(connectionCredentials, moduleNode.ModuleID);
                if (moduleResult is not null)
                {
                    modules.Add(moduleResult.Data);
                }
            }
        }

        return modules;
    }

    #region private functions
    /// <summary>
    /// Returns modules with an installed transformation content or with all contents installed.
    /// </summary>
    private async Task<List<Module>> GetActivatedModules(ConnectionCredentials connectionCredentials)
    {
        var moduleNodes = await GetModuleTreeViewNodes(connectionCredentials);

        var modules = new List<Module>();

        foreach (var moduleNode in moduleNodes)
        {
            // A module counts when it has at least one content and either any content starting
            // with "integration.t" (case-sensitive) is installed, or every content is installed.
            // For example, integration.t1 installed with integration.x not installed is included,
            // and a module with no contents is excluded even though All would be true for an empty
            // list.
            var onlyTransformationsAreActive = moduleNode.Items.Any() &&
                                               (moduleNode.Items.Any(content => content.ContentID.StartsWith("integration.t") && content.IsInstalled == 1)
                                                || moduleNode.Items.All(content => content.IsInstalled == 1));

            if (onlyTransformationsAreActive)
            {
                // Unlike the other queries, this one adds the result's Data without a null check
                // on the wrapper.
                var moduleResult = await GetModule(connectionCredentials, moduleNode.ModuleID);
                modules.Add(moduleResult.Data);
            }
        }

        return modules;
    }

    /// <summary>
    /// Returns the module's content IDs from the tree, sorted by OrderIndex. If no node has the
    /// given ModuleID, the list is empty.
    /// </summary>
    private async Task<List<string>> GetContentIDsFromModule(ConnectionCredentials connectionCredentials, string moduleId, bool ascendingOrder = true)
    {
        var moduleTreeViewNodes = await GetModuleTreeViewNodes(connectionCredentials);
        var module = moduleTreeViewNodes.FirstOrDefault(node => node.ModuleID == moduleId);

        if (module == null)
        {
            return new List<string>();
        }

        var moduleContents = ascendingOrder
            ? module.Items.OrderBy(content => content.OrderIndex)
            : module.Items.OrderByDescending(content => content.OrderIndex);

        return moduleContents.Select(content => content.ContentID).ToList();
    }

    /// <summary>
    /// Uses the default connection string when Authorization is null and the authorization-specific
    /// overload otherwise.
    /// </summary>
    private string GetConnectionString(ConnectionCredentials connectionCredentials, ActivateModule activateModule)
    {
        var authorization = activateModule.Authorization;
        var connectionString = authorization == null
            ? _clusterConnector.GetConnectionString(connectionCredentials)
            : _clusterConnector.GetConnectionString(connectionCredentials, authorization);

        return connectionString;
    }

    /// <summary>
    /// Installs a module content
    /// </summary>
    private async Task ActivateContent(ConnectionCredentials connectionCredentials, ActivateModule activateModule, string contentId, string connectionString, int timeoutInSec)
    {
        // Reads the stored content again so that its current ContentSQL is run and its full record
        // can be reposted afterwards.
        var moduleContent = await GetModuleContent(connectionCredentials, activateModule.ModuleID, contentId);
        var moduleContentData = moduleContent.Data;

        var user = _windowsService.GetWindowsServiceUser();

        try
        {
            // Runs the install script with the request's authorization and the service user. Any
            // exception is wrapped in a RenlarelException naming "module > content", with the
            // original as inner exception.
            await _clusterConnector.ExecuteSqlScriptUsingSmoServer(
                connectionString, timeoutInSec, moduleContentData.ContentSQL, activateModule.Authorization, user);
        }
        catch (Exception e)
        {
            throw new RenlarelException("An error occurred while installing module content: " +
                                   activateModule.ModuleID + " > " + contentId, e);
        }

        // The flag is only set and stored after the script succeeds, so a failed install leaves
        // the stored flag unchanged.
        moduleContentData.IsInstalled = true;
        await PostModuleContent(connectionCredentials, moduleContentData);
    }

    /// <summary>
    /// Uninstalls a module content
    /// </summary>
    private async Task DeactivateContent(ConnectionCredentials connectionCredentials, string moduleId, string contentId, string connectionString, int timeoutInSec)
    {
        // Reads the stored content to get its uninstall script and its current flag.
        var moduleContent = await GetModuleContent(connectionCredentials, moduleId, contentId);
        var moduleContentData = moduleContent.Data;

        // Only an explicit false skips the content. A null flag is treated like installed, so its
        // uninstall script runs.
        if (moduleContentData.IsInstalled is not null && moduleContentData.IsInstalled == false)
        {
            return;
        }

        // A missing or whitespace-only uninstall script means no SQL runs, but the content is
        // still marked as not installed below.
        var uninstallScriptExists = !string.IsNullOrWhiteSpace(moduleContentData.ContentUninstallSQL);

        try
        {
            if (uninstallScriptExists)
            {
                await _clusterConnector.ExecuteSqlScriptUsingSmoServer(
                    connectionString, timeoutInSec, moduleContentData.ContentUninstallSQL, null, null);
            }
        }
        catch (Exception e)
        {
            // Failures are wrapped like install errors, naming "module > content".
            throw new RenlarelException("An error occurred while uninstalling module content: " +
                                   moduleId + " > " + contentId, e);
        }

        // Setting the flag and saving it with PostModuleContent happen only after the script has
        // succeeded or was skipped.
        moduleContentData.IsInstalled = false;
        await PostModuleContent(connectionCredentials, moduleContentData);
    }

    /// <summary>
    /// Turns the nullable bool into the nullable integer flag the procedures take: null stays null,
    /// true becomes 1 and false becomes 0.
    /// </summary>
    private int? ConvertFlag(bool? flag)
    {
        return flag is null ? null : flag.GetValueOrDefault() ? 1 : 0;
    }
    #endregion
}
