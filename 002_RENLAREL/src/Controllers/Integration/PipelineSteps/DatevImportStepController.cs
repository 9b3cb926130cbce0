/*
 * Adds two helper endpoints for setting up an import step. One checks whether the Azure storage
 * connection details in a step's settings can be reached. The other reads companies from a list
 * file described by the same settings and returns them. The base PipelineStepController receives
 * the pipeline, step and handler services, while this class keeps the two services its own actions
 * call.
 */
using Microsoft.AspNetCore.Mvc;
using RENLAREL.Attributes.Authorize;
using RENLAREL.Filters.Action;
using RENLAREL.Models;
using RENLAREL.Models.Integration.StepDetails.DatevImportStepDetails;
using RENLAREL.Services;
using RENLAREL.Services.Integration.DataSources;
using RENLAREL.Services.Integration.Pipelines;
using RENLAREL.Services.Integration.Pipelines.PipelineHandler;
using System;
using System.Threading;
using System.Threading.Tasks;
using RENLAREL.Services.Integration.BulkLoad;

namespace RENLAREL.Controllers.Integration.PipelineSteps;

/// <summary>
/// The [controller] token resolves to the class name without its Controller suffix, giving
/// /api/PipelineStep/DatevImportStep.
/// </summary>
[Route ("/api/PipelineStep/[controller]")]
public class DatevImportStepController : PipelineStepController
{
    private readonly IDatevDirectService _datevDirectService;
    private readonly IFileBulkExecutor _fileBulkExecutor;

    public DatevImportStepController (IResponseService responseService, IPipelineService pipelineService,
        IPipelineStepService pipelineStepService, IPipelineHandler pipelineHandler, IDatevDirectService datevDirectService, IFileBulkExecutor fileBulkExecutor) : base (
        responseService,
        pipelineService, pipelineStepService, pipelineHandler)
    {
        _datevDirectService = datevDirectService;
        _fileBulkExecutor = fileBulkExecutor;
    }

    /// <summary>
    /// This action takes no server or cluster and so never resolves connection credentials.
    /// </summary>
    [HttpPost, Route("test-connection")]
    public async Task<IActionResult> TestConnection([FromBody] DatevImportStepDetails stepDetails)
    {
        // A null message means the connection test passed, and any other value is sent back as the
        // 400 body.
        var errorMessage = await _fileBulkExecutor.TestConnectionToAzureStorage(stepDetails.AzureStorageConnectionDetails);
        if (errorMessage != null)
        {
            return BadRequest(errorMessage);
        }

        return Ok();
    }

    [RequiresDesignerIntegrationRight]
    [HttpPost, Route("get-companies-from-mandantenliste/{server}/{cluster}")]
    public async Task<IActionResult> GetCompaniesFromMandantenliste(string server, string cluster,
        [FromBody] DatevImportStepDetails stepDetails, CancellationToken cancellationToken)
    {
        // Credentials are resolved outside the try block, so a failure there is not turned into
        // the BadRequest below.
        var connectionCredentials = GetConnectionCredentials(server, cluster);
        try
        {
            // The request's CancellationToken is handed on to the service together with the
            // credentials and step details.
            var companies = await _datevDirectService.GetCompaniesFromMandantenlisteFile(connectionCredentials, stepDetails, cancellationToken);
            return Ok(companies);
        }
        catch (Exception e)
        {
            // Any failure while reading the file returns its raw exception message to the client.
            return BadRequest (e.Message);
        }
    }
}
