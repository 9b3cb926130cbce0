/*
 * Serves an HTTP API over the application's configuration. It reads and saves the whole
 * configuration, exports and imports the database server list as JSON, and lists per-database
 * metadata for one server. It also tests connections to servers, databases and external URLs, and
 * reads or saves proxy credentials. Actions read settings from the per-request options snapshot
 * captured in the constructor and hand persistence and connection work to injected services.
 * Several actions call IsApplicationAdmin first and answer 401 when it fails. Most errors are
 * caught and turned into 400 responses with a fixed message, with details written to Serilog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using RENLAREL.DTOs.AppConfiguration;
using RENLAREL.Extensions;
using RENLAREL.Models;
using RENLAREL.Models.AppConfiguration;
using RENLAREL.Services;
using Serilog;

namespace RENLAREL.Controllers
{
    public class ConfigurationController : RENLARELController
    {
        private readonly IUserService _userService;
        private readonly AppConfiguration _appConfiguration;
        private readonly ICredentialsService _credentialsService;
        private readonly IFileService _fileService;
        private readonly IWebHostEnvironment _environment;
        private readonly IFileValidatorService _fileValidatorService;
        private readonly IConfigurationService _configurationService;
        private readonly IAppInfoService _appInfoService;
        private readonly IWindowsService _windowsService;
        /// <summary>
        /// Key passed to the credentials service by both proxy actions, so the GET action reads
        /// what the POST action saves.
        /// </summary>
        private const string ProxyCredentialsEnvVarKey = "RENLARELProxyCredentials";
        /// <summary>
        /// Checked against the uploaded file's extension in ImportDatabaseServers and also printed
        /// in its error message, so adding an entry here updates both.
        /// </summary>
        private readonly string[] AllowedConfigurationExtensions = { ".json" };

        public ConfigurationController(
            IUserService userService,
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
            _userService = userService;
            // IOptionsSnapshot is bound once per request, so this value stays fixed for the
            // controller's lifetime; changes to the underlying configuration show up only in later
            // requests.
            _appConfiguration = appConfiguration.Value;
            _credentialsService = credentialsService;
            _fileService = fileService;
            _environment = webHostEnvironment;
            _fileValidatorService = fileValidatorService;
            _configurationService = configurationService;
            _appInfoService = appInfoService;
            _windowsService = windowsService;
        }


        [HttpGet]
        public ActionResult<AppConfiguration> Index()
        {
            var isAdmin = _userService.IsApplicationAdmin();
            if (!isAdmin)
                return Unauthorized();

            return _appConfiguration;
        }

        [HttpPost]
        public ActionResult SaveAppConfiguration([FromBody]AppConfiguration updatedAppConfiguration)
        {
            if (!_userService.IsApplicationAdmin())
                return Unauthorized();

            try
            {
                // Any exception thrown while updating is returned as a 400, with its message
                // appended after the fixed prefix.
                _configurationService.UpdateAppConfiguration(updatedAppConfiguration);
            }
            catch (Exception ex)
            {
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
        public ActionResult ExportDatabaseServers()
        {
            if (!_userService.IsApplicationAdmin())
                return Unauthorized();

            // Only the database servers section of the current snapshot is serialized, indented,
            // not the whole configuration.
            var databaseServersToSerialize = _appConfiguration.CoreSettings.DatabaseServers;
            string json = JsonConvert.SerializeObject(databaseServersToSerialize, Formatting.Indented);

            byte[] databaseServersJson = Encoding.UTF8.GetBytes(json);
            using (MemoryStream stream = new MemoryStream(databaseServersJson))
            {
                stream.Write(databaseServersJson, 0, databaseServersJson.Length);
                stream.Position = 0;
                var bytes = stream.ToArray();

                // Sent as a generic binary body with no download file name set, so the client
                // decides how to name and save it.
                return new FileContentResult(bytes, "application/octet-stream");
            }
        }

        [HttpPost("database-servers/import")]
        public ActionResult<DatabaseServers> ImportDatabaseServers([FromForm] UploadFileModel uploadConfigurationModel)
        {
            // Local helper giving one message for every failure after the extension check, so a
            // parse error and a failed IsValid check look the same to the caller.
            BadRequestObjectResult ConfigInvalidBadRequest() => BadRequest("There was an error while importing the configuration. \n\n Configuration is invalid or got corrupted, therefore it cannot be loaded properly.");

            // Either a failed extension check or an invalid model state returns the requirements
            // message, which here reads "Allowed Extensions: [ .json ]".
            var validExtension = _fileValidatorService.ValidateFileExtension(uploadConfigurationModel.File, AllowedConfigurationExtensions);
            if (!ModelState.IsValid || !validExtension)
                return BadRequest("There was an error while importing the configuration. "
                    + "\n\n " + "Configuration file requirements: "
                    + "\n\n " + $"Allowed Extensions: [ {string.Join(", ", AllowedConfigurationExtensions)} ]");

            try
            {
                using (var sr = new StreamReader(uploadConfigurationModel.File.OpenReadStream()))
                {
                    var json = sr.ReadToEnd();
                    // If the file holds the JSON literal null, this yields null and the IsValid
                    // access throws. The catch below turns that into the same
                    // invalid-configuration response.
                    var importedDatabaseServers = JsonConvert.DeserializeObject<DatabaseServers>(json);
                    if (!importedDatabaseServers.IsValid)
                        return ConfigInvalidBadRequest();

                    // The parsed servers are only returned to the caller; nothing in this action
                    // writes them into the configuration.
                    return importedDatabaseServers;
                }
            }
            catch
            {
                return ConfigInvalidBadRequest();
            }
        }



        [HttpGet("database-servers/{server}/databases/metadata")]
        public async IAsyncEnumerable<DatabaseMetadata> GetDatabasesMetadata(string server)
        {
            var databaseServers = _appConfiguration.CoreSettings.DatabaseServers;

            // no 'invisible' databases
            IEnumerable<DatabaseDefinition> databasesDefinitions = databaseServers[server].RegisteredDatabases.Where(database => database.Visibility != DatabaseVisibility.Invisible);
            var logoSrc = GetLogoSrc();
            // The default logo is read once before the loop and reused for every database that is
            // not queried or has no logo of its own.
            var defaultLogoFile = await _fileService.GetLocalFileBody(logoSrc);

            // Databases whose visibility is neither Visible nor Invisible are yielded with an
            // empty name and description and the default logo, without any connection attempt.
            foreach (var database in databasesDefinitions)
            {
                var metadata = new DatabaseMetadata
                {
                    DatabaseId = database.Name,
                    Visibility = database.Visibility,
                    DatabaseName = string.Empty,
                    Description = string.Empty,
                    MaintenanceMode = false,
                    Logo = defaultLogoFile
                };

                // only visible databases
                if (database.Visibility == DatabaseVisibility.Visible)
                {
                    try
                    {
                        var connectionCredentials = GetConnectionCredentials(server, database.Name, null);
                        // Visible databases are queried one after another; the loop awaits each
                        // call before moving on to the next database.
                        var dbInfo = await _configurationService.GetDbInfo(connectionCredentials, 1);

                        // When the user is not active on the database, the placeholder metadata
                        // built above is still yielded, so the database is listed without its
                        // name, description or logo.
                        if (dbInfo.IsActiveUser)
                        {
                            metadata.DatabaseName = dbInfo.ClusterName;
                            metadata.Description = dbInfo.ClusterDescription;
                            metadata.MaintenanceMode = dbInfo.MaintenanceMode;
                            // Falls back to the default logo when the database has none set.
                            metadata.Logo = dbInfo.ClusterTileLogo ?? defaultLogoFile;
                        };
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Error when connecting to the database: ");
                        // Unlike the inactive-user case, a failed connection drops the database
                        // from the result entirely, because continue skips the yield below.
                        continue;
                    }
                }

                yield return metadata;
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
            // The start-page flag counts only when the list is visible: a hidden list with the
            // start-page flag set gives false.
            return _appConfiguration.CoreSettings.DatabaseServersListVisible && _appConfiguration.CoreSettings.ShowServerlistAsStartpage;
        }

        [HttpGet("windows-service-user")]
        public ActionResult<string> GetWindowsServiceUser()
        {
            return _windowsService.GetWindowsServiceUser();
        }



        #region  Test Connections
        [HttpPost("connection/database-server")]
        public ActionResult<TestConnectionStep> TestConnectionToDatabaseServer([FromBody] TestConnectionModel model)
        {
            return _configurationService.CheckDatabaseServerConnection(model);
        }


        [HttpPost("connection/{server}/databases")]
        public async Task<ActionResult<List<TestDatabaseConnectionResult>>> TestConnectionToServerDatabases(string server, [FromBody] TestAllConnections testAllConnections)
        {
            // ToListAsync drains the service's async sequence, so the response is sent only after
            // every database on the server has been tested.
            var testDatabasesConnectionResult = await _configurationService
                .TestConnectionToServerDatabases(server, testAllConnections.DatabaseServer, testAllConnections.Users)
                .ToListAsync();

            return testDatabasesConnectionResult;
        }



        [HttpPost("connection/database")]
        public async Task<ActionResult<List<TestConnectionStep>>> TestConnectionToDatabase([FromBody] TestConnectionModel model)
        {
            // Credentials for the target server and database are built with the "SQL" argument and
            // handed to the service together with the original model.
            var connectionCredentials = GetConnectionCredentials(model.TargetServer, model.TargetDatabase, "SQL");
            var testConnectionStep = await _configurationService.TestConnectionToDatabase(connectionCredentials, model);

            return testConnectionStep;
        }


        [HttpPost("connection/external-service")]
        public async Task<ActionResult<bool>> TestConnectionToExternalService([FromBody] TestHttpConnectionModel model)
        {
            if (!_userService.IsApplicationAdmin())
                return Unauthorized();

            // The enum's description is used as is in the user-facing text and in lower case in
            // both the log entry and the message prefix.
            var serviceDescription = model.ServiceType.ToDescription();
            var lowercaseDescription = serviceDescription.ToLower();

            try
            {
                // A new client is created for each test call.
                var client = new HttpClient();
                var response = await client.GetAsync(model.Url);

                // A reachable service that answers with a non-success status gives 200 OK with
                // false. Only exceptions, such as an unreachable host or a malformed URL, produce
                // a 400.
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Error when connecting to {lowercaseDescription}: ");
                return BadRequest($"Error when connecting to {lowercaseDescription}: {serviceDescription} is not available or specified URL is invalid.");
            }
        }
        #endregion



        [HttpGet("ProxyCredentials")]
        public IActionResult GetProxyCredentials()
        {
            try
            {
                // The response carries a placeholder instead of the stored password. Only
                // ApplicationException is mapped to a 400; any other exception propagates.
                var credentialsDto = _credentialsService.GetCredentialsWithPlaceholderPassword(ProxyCredentialsEnvVarKey);
                return Ok(credentialsDto);
            }
            catch (ApplicationException ex)
            {
                Log.Error(ex, "Error when retrieving proxy credentials: ");
                return BadRequest("Error when retrieving proxy credentials.");
            }
        }

        [HttpPost("ProxyCredentials")]
        public IActionResult SaveProxyCredentials([FromBody] CredentialsDto newSaveCredentialsDto)
        {
            if (!_userService.IsApplicationAdmin())
                return Unauthorized();

            try
            {
                // Stored under the same key that GetProxyCredentials reads. As in the GET action,
                // only ApplicationException is turned into a 400.
                _credentialsService.SaveCredentials(
                    newSaveCredentialsDto,
                    ProxyCredentialsEnvVarKey);

                return Ok();
            }
            catch (ApplicationException ex)
            {
                Log.Error(ex, "Error when saving proxy credentials: ");
                return BadRequest("Error when saving proxy credentials.");
            }
        }



        [HttpGet("domain")]
        public ActionResult<string> GetAppDomainName()
        {
            return _appInfoService.GetAppDomainName();
        }



        /// <summary>
        /// Default logo for databases without one
        /// </summary>
        /// <returns>
        /// Path of the default logo file
        /// </returns>
        private string GetLogoSrc()
        {
            // Uses the process working directory, not the hosting environment's web root, so the
            // resulting path depends on where the process was started.
            var appLocation = Directory.GetCurrentDirectory();
            var uiFolder = _environment.IsDevelopment() ? "IdentityServer" : "OCTUI\\assets\\brand";

            // Uses Windows-style separators throughout. In development with a working directory of
            // C:\app this gives C:\app\wwwroot\IdentityServer\renlarel-logo.png; otherwise the
            // folder is OCTUI\assets\brand.
            return $"{appLocation}\\wwwroot\\{uiFolder}\\renlarel-logo.png";
        }
    }
}
