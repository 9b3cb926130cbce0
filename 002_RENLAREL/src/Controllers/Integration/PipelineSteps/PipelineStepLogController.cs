/*
 * Exposes the execution logs of pipeline steps, either as data or as an Excel export, to users
 * with the integration right. Both actions read the same filter model from the query string. They
 * resolve credentials from the server and cluster route values before calling
 * IPipelineStepLogService.
 */
using Microsoft.AspNetCore.Mvc;
using RENLAREL.Attributes.Authorize;
using RENLAREL.Filters.Action;
using RENLAREL.Models.Controllers;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Services;
using RENLAREL.Services.Integration.Pipelines;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RENLAREL.Controllers.Integration.PipelineSteps;

[PreventNullOrEmptyArguments]
public class PipelineStepLogController(
    IPipelineStepLogService pipelineStepLogService,
    IResponseService responseService) : RENLARELController(responseService)
{
    private readonly IPipelineStepLogService _pipelineStepLogService = pipelineStepLogService;

    [HttpGet]
    [RequiresIntegrationRight]
    [Route("{server}/{cluster}")]
    public async Task<ActionResult<RenlarelHttpResponse<IReadOnlyCollection<PipelineStepLog>>>> GetPipelineExecutionStepLogs(string server, string cluster, [FromQuery] GetPipelineStepLogsModel model)
    {
        var connectionCredentials = GetConnectionCredentials(server, cluster);
        var response = await _pipelineStepLogService.GetPipelineExecutionStepLogs(connectionCredentials, model);
        return RenlarelResponse(response);
    }

    [HttpGet]
    [RequiresIntegrationRight]
    [Route("{server}/{cluster}/export")]
    public async Task<ActionResult<RenlarelHttpResponse>> ExportPipelineExecutionStepLogsToExcel(string server, string cluster, [FromQuery] GetPipelineStepLogsModel model)
    {
        var connectionCredentials = GetConnectionCredentials(server, cluster);
        var response = await _pipelineStepLogService.ExportPipelineExecutionStepLogsToExcel(connectionCredentials, model);
        // The export is returned as raw file content with the service's content type rather than
        // through RenlarelResponse. The FileContentResult converts implicitly to the declared
        // ActionResult type.
        return File(response.FileContents, response.ContentType);
    }
}
