/*
 * Serves the SQL data transfer step under /api/PipelineStep/SqlDataTransferStep, adding query
 * testing and target table generation to the inherited step actions. Each action resolves
 * credentials from the server and cluster, takes the step details from the posted PipelineStep and
 * delegates to ISqlDataTransferService. Exceptions are logged and returned as a 400.
 */
using Microsoft.AspNetCore.Mvc;
using RENLAREL.Attributes.Authorize;
using RENLAREL.Extensions;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails;
using RENLAREL.Services;
using RENLAREL.Services.Integration.Pipelines;
using RENLAREL.Services.Integration.Pipelines.PipelineHandler;
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RENLAREL.Controllers.Integration.PipelineSteps
{
    [Route("/api/PipelineStep/[controller]")]
    public class SqlDataTransferStepController(
        IResponseService responseService,
        IPipelineService pipelineService,
        IPipelineStepService pipelineStepService,
        IPipelineHandler pipelineHandler,
        ISqlDataTransferService sqlDataTransferService) : PipelineStepController(responseService, pipelineService, pipelineStepService, pipelineHandler)
    {
        private readonly ISqlDataTransferService _sqlDataTransferService = sqlDataTransferService;

        [HttpPut]
        [RequiresDesignerIntegrationRight]
        [Route("{server}/{cluster}/query/test/{topRows}")]
        public async Task<ActionResult<IReadOnlyCollection<IDictionary<string, object>>>> TestQuery(string server, string cluster, [FromBody] PipelineStep pipelineStep, int topRows = 100)
        {
            var connectionCredentials = GetConnectionCredentials(server, cluster);
            try
            {
                // This is a direct cast inside the try block, so step details of another type
                // throw InvalidCastException, which the catch turns into a 400.
                var sqlDataTransferStepDetails = (SqlDataTransferStepDetails) pipelineStep.StepDetails;
                var response = await _sqlDataTransferService.TestQueryFromProcess(connectionCredentials, sqlDataTransferStepDetails, topRows);
                return Ok(response);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in method TestStep(): ");
                // The response body is built with GetFullMessage, while the exception object
                // itself goes to the log.
                return BadRequest("An error appeared when trying to test the process." + "\n" +ex.GetFullMessage());
            }
        }

        [HttpPost]
        [RequiresDesignerIntegrationRight]
        [Route("{server}/{cluster}/generate-target-table")]
        public async Task<IActionResult> GenerateTargetTable(string server, string cluster, [FromBody] PipelineStep pipelineStep)
        {
            var connectionCredentials = GetConnectionCredentials(server, cluster);
            // The as operator yields null instead of throwing when the details are of another
            // type, and that null is what reaches GenerateTargetTable.
            SqlDataTransferStepDetails sqlDataTransferStepDetails = pipelineStep.StepDetails as SqlDataTransferStepDetails;
            try
            {
                await _sqlDataTransferService.GenerateTargetTable(connectionCredentials, sqlDataTransferStepDetails);
                return Ok();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error when generating the target table for the step {StepName}", pipelineStep.StepName);
                // The step name appears in both the log entry and the response, so the failing
                // step can be identified from either.
                return BadRequest("Error when generating the target table for the step " + pipelineStep.StepName + ".\n" + ex.GetFullMessage());
            }
        }

        [HttpPost]
        [RequiresDesignerIntegrationRight]
        [Route("{server}/{cluster}/copy-create-statement")]
        public async Task<IActionResult> CopyCreateStatement(string server, string cluster, [FromBody] PipelineStep pipelineStep)
        {
            var connectionCredentials = GetConnectionCredentials(server, cluster);
            SqlDataTransferStepDetails sqlDataTransferStepDetails = pipelineStep.StepDetails as SqlDataTransferStepDetails;
            try
            {
                var createStatement = await _sqlDataTransferService.GenerateCreateTableStatement(connectionCredentials, sqlDataTransferStepDetails);
                return Ok(createStatement);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error when generating the Create Statement for the step {StepName}", pipelineStep.StepName);
                // Unlike the other actions, the response holds only the step name; the exception
                // detail is written to the log only.
                return BadRequest("Error when generating the Create Statement for the step " + pipelineStep.StepName);
            }
        }
    }
}
