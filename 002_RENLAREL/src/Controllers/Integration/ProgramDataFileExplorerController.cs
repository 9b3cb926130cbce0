/*
 * Lets application administrators browse files through IProgramDataService. They can list the
 * entries at a path, read one file's metadata or content, fetch its raw bytes and download a
 * selection of files. The class-level right applies to every action. Unlike the other controllers,
 * server and cluster are passed to the service as plain strings instead of ConnectionCredentials.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using RENLAREL.Attributes.Authorize;
using RENLAREL.Filters.Action;
using RENLAREL.Models;
using RENLAREL.Models.Integration.FileExplorer;
using RENLAREL.Services;

namespace RENLAREL.Controllers.Integration
{
    [PreventNullOrEmptyArguments]
    [RequiresApplicationAdministratorRight]
    public class ProgramDataFileExplorerController : RENLARELController
    {
        private readonly IProgramDataService _programDataService;

        public ProgramDataFileExplorerController(IResponseService responseService, IProgramDataService programDataService) : base(responseService)
        {
            _programDataService = programDataService;
        }

        [HttpGet]
        [PreventNullOrEmptyArguments("server", "cluster")]
        [Route("database/{server}/{cluster}")]
        public FileMetadata[] GetAllFiles(string server, string cluster, [FromQuery] string path)
        {
            FileMetadata[] response = _programDataService.GetDatabaseFiles(server, cluster, path);
            return response;
        }
        
        [HttpGet]
        [PreventNullOrEmptyArguments("server", "cluster", "files")]
        [Route("database/{server}/{cluster}/download")]
        public ActionResult DownloadFiles(string server, string cluster, [FromQuery(Name = "path")] string path, [FromQuery(Name = "files")] List<string> files)
        {
            byte[] fileContent = _programDataService.DownloadDatabaseFiles(server, cluster, path, files);
            // No download file name is set, so the response carries the bytes as
            // application/octet-stream without a suggested file name.
            return new FileContentResult(fileContent, "application/octet-stream");
        }
        
        [HttpGet]
        [PreventNullOrEmptyArguments("server", "cluster")]
        [Route("database/{server}/{cluster}/content")]
        public FileMetadata GetFileContent(string server, string cluster, [FromQuery] string path)
        {
            FileMetadata response = _programDataService.GetFileContent(server, cluster, path);
            return response;
        }
        
        [HttpGet]
        [PreventNullOrEmptyArguments("server", "cluster")]
        [Route("database/{server}/{cluster}/binary-content")]
        public byte[] GetBinaryFileContent(string server, string cluster, [FromQuery] string path)
        {
            return _programDataService.GetBinaryFileContent(server, cluster, path);
        }
    }
}
