/*
 * Lets callers read Windows event log entries for a server and cluster and post a list of event
 * IDs, both delegated to the Windows log service. Both endpoints carry RequiresIntegrationRight,
 * and the read result is wrapped by the base controller's RenlarelResponse.
 */
using Microsoft.AspNetCore.Mvc;
using RENLAREL.Attributes.Authorize;
using RENLAREL.Filters.Action;
using RENLAREL.Models;
using RENLAREL.Models.Controllers;
using RENLAREL.Models.WindowsLog;
using RENLAREL.Services;
using RENLAREL.Services.WindowsLog;
using System.Threading.Tasks;

namespace RENLAREL.Controllers.WindowsLog
{
    [PreventNullOrEmptyArguments]
    public class WindowsLogController : RENLARELController
    {
        private readonly IWindowsLogService _windowsLogService;
        
        public WindowsLogController(IResponseService responseService,
            IWindowsLogService windowsLogService) : base(responseService)
        {
            _windowsLogService = windowsLogService;
        }

        /// <summary>
        /// rowCount comes from the query string and is 100 when absent; it reaches the service as
        /// given, with no range check in this action.
        /// </summary>
        [HttpGet, Route("{server}/{cluster}"), RequiresIntegrationRight]
        public async Task<ActionResult<RenlarelHttpResponse<LogData<WindowsEventLogEntry>>>> GetWindowsLogs(string server,
            string cluster,
            [FromQuery] int rowCount = 100)
        {
            var connectionCredentials = GetConnectionCredentials(server, cluster);

            var result = await _windowsLogService.GetWindowsLogs(connectionCredentials, rowCount);

            return RenlarelResponse(result);
        }

        [HttpPost, Route("{server}/{cluster}/eventids"), RequiresIntegrationRight]
        public async Task<IActionResult> PostWindowsLogEventIDs(string server, string cluster, [FromBody] string[] eventIDs)
        {
            var connectionCredentials = GetConnectionCredentials(server, cluster);

            await _windowsLogService.PostWindowsLogEventIDs(connectionCredentials, eventIDs);

            return Ok();
        }
    }
}
