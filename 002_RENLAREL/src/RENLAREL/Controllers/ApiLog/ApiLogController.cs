/*
 * Serves API log entries for one server and cluster. The route values become connection
 * credentials, the log service is asked for rowCount entries with them, and the result is wrapped
 * in the shared response envelope from the base controller.
 */
using Microsoft.AspNetCore.Mvc;
using RENLAREL.Attributes.Authorize;
using RENLAREL.Filters.Action;
using RENLAREL.Models;
using RENLAREL.Models.ApiLog;
using RENLAREL.Models.Controllers;
using RENLAREL.Models.Users;
using RENLAREL.Services;
using RENLAREL.Services.ApiLog;
using RENLAREL.Services.Cache;

namespace RENLAREL.Controllers.ApiLog;

[PreventNullOrEmptyArguments]
public class ApiLogController : RENLARELController
{
    private readonly IApiLogService _apiLogService;

    public ApiLogController(IResponseService responseService, IApiLogService apiLogService) : base(responseService)
    {
        _apiLogService = apiLogService;
    }

    [HttpGet]
    [Route("{server}/{cluster}")]
    public async Task<ActionResult<RenlarelHttpResponse<LogData<ApiLogEntry>>>> GetApiLogs(string server, string cluster, [FromQuery] int rowCount = 1000)
    {
        var connectionCredentials = GetConnectionCredentials(server, cluster);
        var answer = await _apiLogService.GetApiLogs(connectionCredentials, rowCount);
        return RenlarelResponse(answer);
    }
}
