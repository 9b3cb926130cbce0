using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading.Tasks;
using RENLAREL.Attributes.Authorize;
using RENLAREL.Extensions;
using RENLAREL.Filters.Action;
using RENLAREL.Models;
using RENLAREL.Services;

namespace RENLAREL.Controllers.DatabaseSettings
{
    /// <summary>
    /// These class attributes apply to every action below. Arguments are screened for null or empty
    /// values, and the caller must hold the database administrator right.
    /// </summary>
    [PreventNullOrEmptyArguments]
    [RequiresDatabaseAdministratorRight]
    public class BackupController(IResponseService responseService, IBackupService backupService)
        : RENLARELController(responseService)
    {
        private readonly IBackupService _backupService = backupService;


        /// <summary>
        /// Creates a backup of the database according to the export options and passes the backup directly to client as a file.
        /// </summary>
        /// <param name="exportActions">Specifies whether the actions should be exported or not. False - will lead to no export of actions.</param>
        /// <param name="exportConnectors">Specifies whether the connectors should be exported or not. False - will lead to no export of connectors.</param>
        /// <param name="exportModules"> Specifies whether the modules should be exported or not. False - will lead to no export of modules.</param>
        /// <returns>.json file</returns>
        [HttpGet]
        [Route("{server}/{cluster}/backup")]
        public async Task<FileContentResult> CreateBackupToJsonFile(string server, string cluster, [FromQuery] bool exportActions, [FromQuery] bool exportConnectors, [FromQuery] bool exportModules)
        {
            // Omitted export flags in the query bind as false. A request without any flag
            // therefore asks for a backup that leaves out actions, connectors and modules.
            var credentials = GetConnectionCredentials(server, cluster);
            FileContentResult fileContentResult = await _backupService.CreateBackupToJsonFile(credentials, new ExportRenlarelObjects { ExportActions = exportActions, ExportConnectors = exportConnectors, ExportModules = exportModules });

            return fileContentResult;
        }

        /// <summary>
        /// Creates new RENLAREL files according to options and pushes them to the Content Server repository
        /// </summary>
        /// <returns>No content if the upload of files was successful, otherwise information about the error.</returns>
        [HttpPost]
        [Route("{server}/{cluster}/backup/content-server")]
        public async Task<IActionResult> CreateBackupToContentServer(string server, string cluster, [FromBody] ExportRenlarelObjects exportRenlarelObjects)
        {
            // Every failure becomes a 400, including resolving the credentials. Its body is the
            // fixed text, a newline, then ex.GetFullMessage(). A 204 means the upload finished.
            try
            {
                var credentials = GetConnectionCredentials(server, cluster);
                await _backupService.UploadObjectsToContentServer(credentials, exportRenlarelObjects);
                return NoContent();
            }
            catch (Exception ex)
            {
                return BadRequest($"Error when uploading objects to the Content Server.\n{ex.GetFullMessage()}");
            }
        }
    }
}
