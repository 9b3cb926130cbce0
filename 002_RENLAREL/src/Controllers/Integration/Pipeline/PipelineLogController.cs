/*
 * Serves two read-only views of the pipeline execution log for a server and cluster. The first
 * lists the log entries of runs now in progress. The second counts the distinct executions found
 * in the log.
 */
using Microsoft.AspNetCore.Mvc;
using RENLAREL.Attributes.Authorize;
using RENLAREL.Filters.Action;
using RENLAREL.Models;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Services;
using RENLAREL.Services.Integration.Pipelines;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RENLAREL.Controllers.Integration.Pipeline;

[PreventNullOrEmptyArguments]
public class PipelineLogController : RENLARELController
{
    private readonly IPipelineLogService _pipelineLogService;

    public PipelineLogController (IPipelineLogService pipelineLogService, IResponseService responseService) : base (responseService)
    {
        _pipelineLogService = pipelineLogService;
    }

    [RequiresIntegrationRight]
    [HttpGet, Route("{server}/{cluster}/running")]
    public async Task<ActionResult<List<PipelineLog>>> GetAllRunningPipelineLogs(string server, string cluster)
    {
        ConnectionCredentials connectionCredentials = GetConnectionCredentials (server, cluster);
        // The service result is materialized into a List to match the declared return type.
        List<PipelineLog> runingLogs = (await _pipelineLogService.GetAllRunningPipelineLogs (connectionCredentials).ConfigureAwait (false))
                                       .ToList ();
        return runingLogs;
    }

    [RequiresIntegrationRight]
    [HttpGet, Route ("{server}/{cluster}/count")]
    public async Task<ActionResult<int>> GetAllPipelineLogsCount (string server, string cluster)
    {
        ConnectionCredentials connectionCredentials = GetConnectionCredentials(server, cluster);
        // One execution can have several log entries, so entries are reduced to distinct
        // ExecutionID values before counting. For example, entries with IDs A, A and B count as 2.
        // The full log is loaded and counted in memory.
        int allPipelineLogsCount = (await _pipelineLogService.GetAllPipelineLogs(connectionCredentials).ConfigureAwait(false))
            .Select(entity => entity.ExecutionID)
            .Distinct()
            .Count();

        return Ok(allPipelineLogsCount);
    }
}
