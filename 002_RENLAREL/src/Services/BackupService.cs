/*
 * Collects the actions, connectors and modules stored for one connection, along with app version,
 * database name and version, and license key, into a single ContentServerExport. That export is
 * either returned as an indented JSON file or posted as compact JSON to the content server's
 * upload endpoint. Both public methods build it through GetContentServerExportData, which reads
 * user preferences and license information first and then fills only the lists selected by the
 * flags. Actions are exported in one batch call keyed by their IDs. Connectors and modules are
 * exported one call per distinct key, and any export that yields nothing is skipped.
 */
using System.Linq.Expressions;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RENLAREL.Exceptions;
using RENLAREL.Extensions;
using RENLAREL.Models;
using RENLAREL.Models.AppConfiguration;
using RENLAREL.Models.Connectors.ContentServer;
using RENLAREL.Models.Modules.ContentServer;
using RENLAREL.Services.DatabaseSettings;
using RENLAREL.Services.License;

namespace RENLAREL.Services;

public class BackupService(
    IActionService actionService,
    IConnectorService connectorService,
    IAppInfoService appInfoService,
    IUserPreferenceService userPreferenceService,
    IOCTLicenseService licenseService,
    IModuleService moduleService,
    IImportExportService importExportService,
    IOptionsSnapshot<CoreSettings> coreSettings) : IBackupService
{
    /// <summary>
    /// UTF-8 without a byte-order mark, so the file's bytes start directly with the JSON text.
    /// </summary>
    private readonly Encoding DefaultFileEncoding = new UTF8Encoding(false);

    public async Task<FileContentResult> CreateBackupToJsonFile(ConnectionCredentials connectionCredentials, ExportRenlarelObjects exportRenlarelObjects)
    {
        var contentServerExport = await GetContentServerExportData(connectionCredentials, exportRenlarelObjects);
        // Indented for a human-readable file, whereas the upload path serializes without
        // formatting.
        var backupData = JsonConvert.SerializeObject(contentServerExport, Formatting.Indented);

        return await GetFileContentAsync(backupData);
    }

    public async Task UploadObjectsToContentServer(ConnectionCredentials connectionCredentials, ExportRenlarelObjects exportRenlarelObjects)
    {
        try
        {
            var contentServerExport = await GetContentServerExportData(connectionCredentials, exportRenlarelObjects);

            using var httpClient = new HttpClient();
            // When this timeout elapses, HttpClient raises TaskCanceledException, which the catch
            // below turns into a connectivity message.
            httpClient.Timeout = TimeSpan.FromSeconds(60);

            var serializedContentServerExport = JsonConvert.SerializeObject(contentServerExport);
            var content = new StringContent(serializedContentServerExport, Encoding.UTF8, "application/json");

            var response = await httpClient.PostAsync($"{coreSettings.Value.ContentServerUrl}/upload/renlarel", content);
            if (!response.IsSuccessStatusCode)
            {
                // The server's response body becomes the exception message, so its error text
                // reaches the caller unchanged.
                var message = await response.Content.ReadAsStringAsync();
                throw new RenlarelException(message);
            }
        }
        catch (TaskCanceledException)
        {
            // Only cancellations and timeouts land here; the RenlarelException thrown for a failed
            // status is not a TaskCanceledException and propagates as is.
            throw new RenlarelException(
                $"Could not access {coreSettings.Value.ContentServerUrl}. Please check your internet connection and your firewall settings.");
        }
    }

    private async Task<ContentServerExport> GetContentServerExportData(ConnectionCredentials connectionCredentials,
        ExportRenlarelObjects exportRenlarelObjects)
    {
        var userPreferences = await userPreferenceService.GetUserPreferences(connectionCredentials);
        var renlarelLicense = await licenseService.GetRENLARELLicenseInformation();

        // A missing license gives an empty license key rather than null.
        var metadata = new ContentServerExport
        {
            RENLARELVersion = appInfoService.GetAppVersion(),
            DBName = connectionCredentials.ClusterName,
            DBVersion = userPreferences.DBVersion,
            RENLARELLicenseKey = renlarelLicense?.LicenseKey ?? string.Empty
        };

        // Each flag is checked on its own, so any combination of the three lists can be filled;
        // unselected lists keep whatever ContentServerExport starts them with.
        if (exportRenlarelObjects.ExportActions)
            metadata.Actions = await GetActionsToExport(connectionCredentials);

        if (exportRenlarelObjects.ExportConnectors)
            metadata.Connectors = await GetConnectorsToExport(connectionCredentials).ToListAsync();

        if (exportRenlarelObjects.ExportModules)
            metadata.Modules = await GetModulesToExport(connectionCredentials).ToListAsync();

        return metadata;
    }

    private async Task<List<BaseAction>> GetActionsToExport(ConnectionCredentials connectionCredentials)
    {
        // With no actions, the export service is never called and an empty list is returned.
        var actions = await actionService.GetActions(connectionCredentials).ToData();
        if (actions is null || actions.Count == 0)
            return [];

        // Each ID is quoted and comma-joined, so IDs 5 and 7 become "5","7", which the next line
        // wraps as ["5","7"].
        var actionIds = string.Join(",", actions.Select(a => $"\"{a.ActionID}\""));
        var renlarelActionsJsonString = await importExportService.ExportActionsToJSON(connectionCredentials, $"[{actionIds}]");

        var jsonRenlarelExport = JObject.Parse(renlarelActionsJsonString);
        // If the returned JSON has no "Actions" property, the result is an empty list.
        var baseActions = jsonRenlarelExport["Actions"]?.ToObject<BaseAction[]>() ?? [];

        return baseActions.ToList();
    }

    private async IAsyncEnumerable<ContentServerConnector> GetConnectorsToExport(ConnectionCredentials connectionCredentials)
    {
        var connectors = await connectorService.GetConnectorTree(connectionCredentials);

        // Connectors are keyed by source system ID, source system type and module ID together, so
        // two tree entries sharing all three values produce a single export call.
        var uniqueConnectors = connectors.Data.GroupBy(
            connector => new
            {
                connector.SourceSystemID,
                connector.SourceSystemType,
                connector.ModuleID
            });

        // Groups are exported one at a time, each awaited before the next, and yielded as they
        // complete.
        foreach (var connector in uniqueConnectors)
        {
            var exportConnector = await ExportConnector(connectionCredentials, connector.Key.SourceSystemID,
                connector.Key.SourceSystemType, connector.Key.ModuleID);

            if (exportConnector is not null)
                yield return exportConnector;
        }
    }

    private async IAsyncEnumerable<ContentServerModule> GetModulesToExport(ConnectionCredentials connectionCredentials)
    {
        var modules = (await moduleService.GetModuleTree(connectionCredentials)).Data;

        // Grouping by ModuleID alone means a module appearing several times in the tree is
        // exported once.
        var uniqueModules = modules.GroupBy(
            module => new
            {
                module.ModuleID
            });

        foreach (var module in uniqueModules)
        {
            var exportModule = await ExportModule(connectionCredentials, module.Key.ModuleID);

            if (exportModule is not null)
                yield return exportModule;
        }
    }

    private async Task<ContentServerConnector> ExportConnector(ConnectionCredentials connectionCredentials,
        string sourceSystemId, string sourceSystemType, string moduleId)
    {
        var jsonString =
            await importExportService.ExportConnectorToJSON(connectionCredentials, sourceSystemId, sourceSystemType,
                moduleId);

        var data = JsonConvert.DeserializeObject<ContentServerConnectorPackage>(jsonString);

        // The package carries a list, and only its first connector is kept; a null package or list
        // gives null, which the caller drops.
        return data?.Connector?.FirstOrDefault();
    }

    private async Task<ContentServerModule> ExportModule(ConnectionCredentials connectionCredentials, string moduleId)
    {
        var jsonString = await importExportService.ExportModuleToJSON(connectionCredentials, moduleId);
        var data = JsonConvert.DeserializeObject<ContentServerModulePackage>(jsonString);

        // Same rule as connectors: only the first module is kept, and null results are skipped by
        // the caller.
        return data?.Module?.FirstOrDefault();
    }

    private async Task<FileContentResult> GetFileContentAsync(string json)
    {
        // The JSON text is encoded once here, and the array returned below holds these same bytes.
        var bytes = DefaultFileEncoding.GetBytes(json);
        await using var stream = new MemoryStream(bytes);
        await stream.WriteAsync(bytes, 0, bytes.Length);
        stream.Position = 0;

        // Sent as a generic binary content type instead of application/json.
        return new FileContentResult(stream.ToArray(), "application/octet-stream");
    }
}
