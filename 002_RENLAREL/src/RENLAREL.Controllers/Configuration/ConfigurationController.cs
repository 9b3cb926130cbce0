/*
 * Exposes the HTTP endpoints that read and change the application configuration: the whole
 * settings object, the database-server list (export to JSON, import from an uploaded JSON file),
 * metadata for each database on a server, connection tests for servers, databases and external
 * URLs, and the stored proxy credentials. Reads come from the AppConfiguration snapshot taken in
 * the constructor. Writes and connection checks are handed to IConfigurationService and
 * ICredentialsService. Actions marked RequiresApplicationAdministratorRight are limited to
 * administrators. The read-only lookups, such as the server list, the visibility flags, the
 * metadata, the service user and the domain, carry no such attribute.
 */
using FluentValidation;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using RENLAREL.Attributes.Authorize;
using RENLAREL.DTOs.AppConfiguration;
using RENLAREL.Extensions;
using RENLAREL.Models;
using RENLAREL.Models.AppConfiguration;
using RENLAREL.Models.Controllers;
using RENLAREL.Services;
using Serilog;
using System.Text;

namespace RENLAREL.Controllers.Configuration
{
    /// <summary>
    /// Passes IResponseService to the RENLARELController base; the remaining services are kept in
    /// fields for the actions below.
    /// </summary>
    public class ConfigurationController : RENLARELController
    {
        private readonly AppConfiguration _appConfiguration;
        private readonly ICredentialsService _credentialsService;
        private readonly IFileService _fileService;
        private readonly IWebHostEnvironment _environment;
        private readonly IFileValidatorService _fileValidatorService;
        private readonly IConfigurationService _configurationService;
        private readonly IAppInfoService _appInfoService;
        private readonly IWindowsService _windowsService;
        /// <summary>
        /// Only ".json" is accepted for imports, and the same list is echoed in the rejection
        /// message so the user sees which extensions are allowed.
        /// </summary>
        private readonly IReadOnlyCollection<string> AllowedConfigurationExtensions = new List<string> { ".json" };
        /// <summary>
        /// The key under which the proxy credentials are read and saved; GET and POST use this one
        /// constant, so both address the same stored entry.
        /// </summary>
        private const string ProxyCredentialsEnvVarKey = "RENLARELProxyCredentials";

        public ConfigurationController(
            IOptionsSnapshot<AppConfiguration> appConfiguration,
            ICredentialsService credentialsService,
            IFileService fileService,
            IResponseService responseService,
            IWebHostEnvironment webHostEnvironment,
            IFileValidatorService fileValidatorService,
            IConfigurationService configurationService,
            IAppInfoService appInfoService,
            IWindowsService windowsService)
            : base(responseService)
        {
            // IOptionsSnapshot is recomputed per request scope, so Value holds the configuration
            // as it was bound for this request.
            _appConfiguration = appConfiguration.Value;
            _credentialsService = credentialsService;
            _fileService = fileService;
            _environment = webHostEnvironment;
            _fileValidatorService = fileValidatorService;
            _configurationService = configurationService;
            _appInfoService = appInfoService;
            _windowsService = windowsService;
        }

        [HttpGet()]
        [RequiresApplicationAdministratorRight()]
        public ActionResult<AppConfiguration> Index()
        {
            return _appConfiguration;
        }

        [HttpPost()]
        [RequiresApplicationAdministratorRight()]
        public ActionResult SaveAppConfiguration([FromBody()] AppConfiguration updatedAppConfiguration)
        {

            try
            {
                _configurationService.UpdateAppConfiguration(updatedAppConfiguration);
            }
            catch (Exception ex)
            {
                // Any exception thrown by the update becomes a 400 whose text is a fixed prefix
                // followed by the exception message; nothing is rethrown or logged here.
                return BadRequest("Error when saving the app configuration:\n\n" + ex.Message);
            }

            return Ok();
        }

        [HttpGet("database-servers/list")]
        public ActionResult<DatabaseServersList> GetDatabaseServersList()
        {
            return _configurationService.GetDatabaseServersList();
        }

        [HttpGet("database-servers/export")]
        [RequiresApplicationAdministratorRight()]
        public ActionResult ExportDatabaseServers()
        {
            var databaseServers = _appConfiguration.CoreSettings.DatabaseServers;

            // Serializes only the DatabaseServers section, as indented JSON, so the exported file
            // has the shape that ImportDatabaseServers later deserializes.
            var serializedDatabaseServers = JsonConvert.SerializeObject(databaseServers, Formatting.Indented);

            var bytes = Encoding.UTF8.GetBytes(serializedDatabaseServers);

            using var ms = new MemoryStream(bytes);
            ms.Write(bytes, 0, bytes.Length);
            ms.Position = 0;

            // The body is the UTF-8 bytes of that JSON, sent as application/octet-stream with no
            // file name.
            return File(ms.ToArray(), "application/octet-stream");
        }

        [HttpPost("database-servers/import")]
        [RequiresApplicationAdministratorRight()]
        public ActionResult<DatabaseServers> ImportDatabaseServers([FromForm()] UploadFileModel uploadConfigurationModel)
        {
            BadRequestObjectResult configInvalidBadRequest()
            {
                return BadRequest(
                    "There was an error while importing the configuration. \n\n Configuration is invalid or got corrupted, therefore it cannot be loaded properly.");
            }


            // Both a model-binding failure and a file without a ".json" extension produce the same
            // requirements message below.
            bool uploadedFileExtensionValid = _fileValidatorService.ValidateFileExtension(uploadConfigurationModel.File, AllowedConfigurationExtensions);

            if (!ModelState.IsValid || !uploadedFileExtensionValid)
            {
                return BadRequest(
                    "There was an error while importing the configuration. \n\n " +
                    $"Configuration file requirements: \n\n Allowed Extensions: [ {string.Join(", ", AllowedConfigurationExtensions)} ]");
            }

            try
            {
                using var reader = new StreamReader(uploadConfigurationModel.File.OpenReadStream());
                var rawStringContent = reader.ReadToEnd();
                // A body of "null" deserializes to null, and the IsValid access then throws; that
                // case and any parse error land in the catch and return the same
                // invalid-configuration message.
                var databaseServers = JsonConvert.DeserializeObject<DatabaseServers>(rawStringContent);

                if (!databaseServers.IsValid)
                {
                    return configInvalidBadRequest();
                }

                // The parsed servers are only returned to the caller; nothing is written to the
                // configuration here.
                return databaseServers;
            }
            catch
            {
                return configInvalidBadRequest();
            }
        }

        [HttpGet("database-servers/{server}/databases/metadata")]
        public async IAsyncEnumerable<DatabaseMetadata> GetDatabasesMetadata(string server)
        {
            var appConfiguration = this._appConfiguration;

            var databaseServers = appConfiguration.CoreSettings.DatabaseServers;
            // Invisible databases are dropped up front; every other database is considered in the
            // loop.
            var databases = databaseServers[server].RegisteredDatabases.Where(database => database.Visibility != DatabaseVisibility.Invisible);
            var defaultLogoSrc = GetLogoSrc();
            // The default logo is read once and reused as the fallback for every database.
            var defaultLogo = await this._fileService.GetLocalFileBody(defaultLogoSrc);

            foreach (var database in databases)
            {
                // Starts from placeholder metadata: empty name and description, maintenance off,
                // and the default logo.
                DatabaseMetadata databaseMetadata = new()
                {
                    DatabaseId = database.Name,
                    Visibility = database.Visibility,
                    DatabaseName = string.Empty,
                    Description = string.Empty,
                    MaintenanceMode = false,
                    Logo = defaultLogo
                };

                // Only Visible databases are queried; a database with any other remaining
                // visibility is yielded with the placeholders and no connection attempt.
                if (database.Visibility == DatabaseVisibility.Visible)
                {
                    try
                    {
                        var renlarelDatabaseCredentials = GetConnectionCredentials(server, database.Name);

                        var dbInfo = await _configurationService.GetDbInfo(renlarelDatabaseCredentials);
                        // When IsActiveUser is false, the database is skipped entirely rather than
                        // yielded with placeholders.
                        if (dbInfo.IsActiveUser)
                        {
                            databaseMetadata.DatabaseName = dbInfo.ClusterName;
                            databaseMetadata.Description = dbInfo.ClusterDescription;
                            databaseMetadata.MaintenanceMode = dbInfo.MaintenanceMode;
                            // A null tile logo falls back to the default logo.
                            databaseMetadata.Logo = dbInfo.ClusterTileLogo ?? defaultLogo;
                        }
                        else
                            continue;
                    }
                    catch (Exception ex)
                    {
                        // A connection or query failure is logged and that database is left out,
                        // so one unreachable database does not end the stream for the others.
                        Log.Error(ex, "Error when connecting to the database: ");
                        continue;
                    }
                }

                yield return databaseMetadata;
            }
        }

        [HttpGet("database-servers/visible")]
        public ActionResult<bool> IsDatabaseServersListVisible()
        {
            return _appConfiguration.CoreSettings.DatabaseServersListVisible;
        }

        [HttpGet("database-servers/should-redirect-to-serverlist")]
        public ActionResult<bool> IsServerListUsedAsStartpage()
        {
            // Returns true only when the list is visible and is also set as the start page; for
            // example, ShowServerlistAsStartpage true with the list hidden gives false.
            return _appConfiguration.CoreSettings.DatabaseServersListVisible && _appConfiguration.CoreSettings.ShowServerlistAsStartpage;
        }

        [HttpGet("powershell/enabled")]
        public ActionResult<RenlarelHttpResponse<bool>> IsPowershellEnabled()
        {
            return RenlarelResponse(_appConfiguration.CoreSettings.PowershellEnabled);
        }

        [HttpGet("windows-service-user")]
        public ActionResult<string> GetWindowsServiceUser()
        {
            return _windowsService.GetWindowsServiceUser();
        }

        [HttpPost("connection/database-server")]
        [RequiresApplicationAdministratorRight()]
        public ActionResult<TestConnectionStep> TestConnectionToDatabaseServer([FromBody()] TestConnectionModel model)
        {
            // A null body throws ArgumentNullException instead of returning a 400.
            ArgumentNullException.ThrowIfNull(model);

            TestConnectionStep result = _configurationService.CheckDatabaseServerConnection(model.ConnectionString);

            return result;
        }

        [HttpPost("connection/{server}/databases")]
        [RequiresApplicationAdministratorRight()]
        public async Task<ActionResult<List<TestDatabaseConnectionResult>>> TestConnectionToServerDatabases(string server, [FromBody() ] TestAllConnections testAllConnections)
        {
            // The async stream of per-database results is fully collected with ToListAsync before
            // responding, so the response waits for every test to finish.
            List<TestDatabaseConnectionResult> result = await _configurationService.TestConnectionToServerDatabases(server, testAllConnections.DatabaseServer, testAllConnections.Users).ToListAsync();

            return result;
        }

        [HttpPost("connection/{server}/{cluster}/database")]
        [RequiresApplicationAdministratorRight()]
        public async Task<ActionResult<List<TestConnectionStep>>> TestConnectionToDatabase(string server, string cluster, [FromBody()] DatabaseServer databaseServer)
        {
            // Credentials are built from the route's server and cluster values plus "SQL"; the
            // DatabaseServer from the body is passed to the test alongside them.
            var connectionCredentials = GetConnectionCredentials(server, cluster, "SQL");
            List<TestConnectionStep> result = await _configurationService.TestConnectionToDatabase(connectionCredentials, databaseServer);

            return result;
        }

        [HttpPost("connection/external-service")]
        [RequiresApplicationAdministratorRight()]
        public async Task<ActionResult<bool>> TestConnectionToExternalService([FromBody()] TestHttpConnectionModel model)
        {
            string serviceDescription = model.ServiceType.ToDescription();
            // The lowercased description is placed mid-sentence in the log and error text; the
            // original casing starts the second sentence of the error.
            string lowercaseDescription = serviceDescription.ToLower();

            try
            {
                var client = new HttpClient();

                var httpResponse = await client.GetAsync(model.Url);

                // A reachable URL that returns a non-success status gives false with a 200. Only
                // exceptions, such as an unreachable host or a malformed URL, give a 400.
                return httpResponse.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Error when connecting to {lowercaseDescription}: ");
                return BadRequest($"Error when connecting to {lowercaseDescription}: " +
                    $"{serviceDescription} is not available or specified URL is invalid.");
            }
        }

        [HttpGet("ProxyCredentials")]
        [RequiresApplicationAdministratorRight()]
        public IActionResult GetProxyCredentials()
        {
            // The returned DTO comes from GetCredentialsWithPlaceholderPassword, not from the raw
            // stored credentials.
            CredentialsDto credentialsDto = _credentialsService.GetCredentialsWithPlaceholderPassword(ProxyCredentialsEnvVarKey);

            return Ok(credentialsDto);
        }

        [HttpPost("ProxyCredentials")]
        [RequiresApplicationAdministratorRight()]
        public IActionResult SaveProxyCredentials([FromBody()] CredentialsDto newSaveCredentialsDto)
        {
            // The posted DTO is handed to the credentials service under the shared key; the
            // controller returns Ok without inspecting it.
            _credentialsService.SaveCredentials(newSaveCredentialsDto, ProxyCredentialsEnvVarKey);

            return Ok();
        }

        [HttpGet("domain")]
        public ActionResult<string> GetAppDomainName()
        {
            var appDomainName = _appInfoService.GetAppDomainName();
            return appDomainName;
        }

        /// <summary>
        /// Builds the default logo path from the current working directory, not from the content
        /// root.
        /// </summary>
        private string GetLogoSrc()
        {
            var projDirectory = Directory.GetCurrentDirectory();
            // Development reads the IdentityServer copy and every other environment reads the
            // OCTUI asset copy; the path separators are Windows backslashes.
            return _environment.IsDevelopment()
                ? projDirectory + "\\wwwroot\\IdentityServer\\renlarel-logo.png"
                : projDirectory + "\\wwwroot\\OCTUI\\assets\\brand\\renlarel-logo.png";
        }
    }
}
