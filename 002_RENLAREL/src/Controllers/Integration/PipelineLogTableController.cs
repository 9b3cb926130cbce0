/*
 * Returns the pipeline log table entries for a server and cluster to callers with the integration
 * right. The service receives dateFrom, and how far back the entries reach depends on that date.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using RENLAREL.Attributes.Authorize;
using RENLAREL.Filters.Action;
using RENLAREL.Models;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Services;
namespace RENLAREL.Controllers.Integration

{
    [PreventNullOrEmptyArguments]
    public class PipelineLogTableController : RENLARELController
    {
        private readonly IPipelineLogTableService _pipelineLogTableService;

        public PipelineLogTableController(IPipelineLogTableService pipelineLogTableService,
            IResponseService responseService) : base(responseService)
        {
            _pipelineLogTableService = pipelineLogTableService;
        }

        [HttpGet]
        [RequiresIntegrationRight]
        [Route("{server}/{cluster}")]
        public async Task<ActionResult<List<PipelineLogTableEntry>>> GetPipelineLogTableEntries(string server,
            string cluster, [FromQuery] DateTime dateFrom)
        {
            ConnectionCredentials credentials = GetConnectionCredentials(server, cluster);

            List<PipelineLogTableEntry>
                result = await _pipelineLogTableService.GetPipelineLogTableEntries(credentials, dateFrom);

            return result;
        }
    }
}
