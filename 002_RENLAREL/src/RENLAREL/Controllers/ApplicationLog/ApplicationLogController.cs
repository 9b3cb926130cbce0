/*
 * Gives administrators read access to the application's log files. One endpoint lists the file
 * names and the other returns one file's text by name, and both delegate to
 * IApplicationLogService. The class-level attributes apply to both actions, so every call needs
 * the administrator right and passes the PreventNullOrEmptyArguments filter.
 */
using Microsoft.AspNetCore.Mvc;
using RENLAREL.Attributes.Authorize;
using RENLAREL.Filters.Action;
using RENLAREL.Services;
using RENLAREL.Services.ApplicationLog;

namespace RENLAREL.Controllers.ApplicationLog
{
    /// <summary>
    /// Declared on the class, so the argument filter also covers the logFileName route value.
    /// </summary>
    [PreventNullOrEmptyArguments]
    [RequiresApplicationAdministratorRight]
    public class ApplicationLogController : RENLARELController
    {
        private readonly IApplicationLogService _applicationLogService;

        public ApplicationLogController(
            IResponseService responseService, IApplicationLogService applicationLogService)
            : base(responseService)
        {
            _applicationLogService = applicationLogService;
        }

        [HttpGet()]
        public async Task<ActionResult<string[]>> GetApplicationLogFileNames()
        {
            string[] result = await _applicationLogService.GetApplicationLogFileNames();

            return result;

        }

        [HttpGet("{logFileName}")]
        public async Task<ActionResult<string>> GetApplicationLogFileContent(string logFileName)
        {
            string result = await _applicationLogService.GetApplicationLogFileContent(logFileName);

            return result;

        }
    }
}
