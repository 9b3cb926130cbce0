/*
 * Exposes HTTP endpoints that list, read, save, copy, start, stop, delete, export and import
 * process pipelines on the server and cluster named in the route. Each action first turns the
 * server and cluster route values into ConnectionCredentials through the base class's
 * GetConnectionCredentials. It then hands those credentials to the pipeline service, the log
 * service, the import/export service or the pipeline handler. Saves go through PostPipeline, whose
 * SQL result carries the stored ID under SqlCommandOutputParams.OutputID. Start, delete and the
 * options save first load the pipeline by ID and answer BadRequest when it comes back null.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using RENLAREL.Attributes.Authorize;
using RENLAREL.Filters.Action;
using RENLAREL.Models;
using RENLAREL.Models.Controllers;
using RENLAREL.Models.ImportExport;
using RENLAREL.Models.Integration;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Services;
using RENLAREL.Services.Integration.Pipelines;
using RENLAREL.Services.Integration.Pipelines.PipelineHandler;
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RENLAREL.Controllers.Integration.Pipeline;

using Pipeline = RENLAREL.Models.Integration.Pipelines.Pipeline;

/// <summary>
/// The class-level attributes apply to every action of this controller.
/// </summary>
[PreventNullOrEmptyArguments]
public class PipelineController : RENLARELController
{
    private readonly IPipelineService _pipelineService;
    private readonly IPipelineLogService _pipelineLogService;
    private readonly IImportExportService _importExportService;
    /// <summary>
    /// StartPipeline uses this to queue manual runs, and StopProcessPipelineAsync uses it to stop a
    /// pipeline.
    /// </summary>
    private readonly PipelineHandler _pipelineHandler;

    public PipelineController (IResponseService responseService, IPipelineService pipelineService,
        IPipelineLogService pipelineLogService, PipelineHandler pipelineHandler, IImportExportService importExportService) : base (responseService)
    {
        _pipelineService = pipelineService;
        _pipelineHandler = pipelineHandler;
        _pipelineLogService = pipelineLogService;
        _importExportService = importExportService;
    }

    [RequiresIntegrationRight]
    [HttpGet, Route("{server}/{cluster}")]
    public async Task<ActionResult<IReadOnlyCollection<Pipeline>>> GetAllPipelines (string server, string cluster)
    {
        // Any exception from resolving credentials or reading the pipelines is logged, and its raw
        // message becomes the 400 response body.
        try
        {
            ConnectionCredentials connectionCredentials = GetConnectionCredentials (server, cluster);
            IReadOnlyCollection<Pipeline> pipelines =
                await _pipelineService.GetAllPipelines (connectionCredentials).ConfigureAwait (false);
            return Ok (pipelines);
        }
        catch (Exception e)
        {
            Log.Error (e, "Error in method GetAllPipelines()");
            return BadRequest (e.Message);
        }
    }

    [RequiresIntegrationRight]
    [HttpGet, Route ("{server}/{cluster}/{pipelineID}")]
    public async Task<ActionResult<Pipeline>> GetPipeline (string server, string cluster, string pipelineID)
    {
        // The service result is returned directly through the implicit ActionResult<T> conversion;
        // unlike Start and Delete, this action does no null check.
        try
        {
            ConnectionCredentials connectionCredentials = GetConnectionCredentials (server, cluster);
            Pipeline pipeline = await _pipelineService.GetPipeline (connectionCredentials, pipelineID).ConfigureAwait (false);
            return pipeline;
        }
        catch (Exception e)
        {
            Log.Error (e, "Error in method GetPipeline()");
            return BadRequest (e.Message);
        }
    }

    [RequiresDesignerIntegrationRight]
    [HttpPost, Route ("{server}/{cluster}")]
    public async Task<ActionResult<Pipeline>> PostPipeline (string server, string cluster, [FromBody] Pipeline pipeline)
    {
        try
        {
            ConnectionCredentials connectionCredentials = GetConnectionCredentials (server, cluster);

            ExecuteSqlCommandResult sqlCommandResult =
                await _pipelineService.PostPipeline (connectionCredentials, pipeline).ConfigureAwait (false);

            // The ID is read from the command's output parameters rather than from the posted
            // body, so a new pipeline is reloaded under the ID the save produced.
            string pipelineId = sqlCommandResult.Output[SqlCommandOutputParams.OutputID];

            // Reloading after the save returns the stored form of the pipeline instead of echoing
            // the request body.
            Pipeline pipelineToReturn =
                await _pipelineService.GetPipeline (connectionCredentials, pipelineId).ConfigureAwait (false);

            return Ok (pipelineToReturn);
        }
        catch (Exception e)
        {
            Log.Error (e, "Error in method PostPipeline()");
            // Unlike the read endpoints, the client gets a fixed message, and the exception
            // details go only to the log.
            return BadRequest ("The process pipeline could not be saved.");
        }
    }

    [RequiresDesignerIntegrationRight]
    [HttpPost, Route ("{server}/{cluster}/options")]
    public async Task<ActionResult<Pipeline>> SavePipelineOptions (string server, string cluster, [FromBody] Pipeline pipeline)
    {
        try
        {
            ConnectionCredentials connectionCredentials = GetConnectionCredentials (server, cluster);
            // Only the ID is used to look up the stored pipeline; the rest of the body is ignored
            // apart from the three fields copied below.
            Pipeline existingPipeline = await _pipelineService.GetPipeline (connectionCredentials, pipeline.PipelineID).ConfigureAwait (false);
            if (existingPipeline == null)
            {
                Log.Error ("Pipeline does not exist");
                return BadRequest ("Pipeline does not exist");
            }

            // Only description, icon color and name come from the request, and every other field
            // keeps its stored value. For example, a body with changed steps would leave the steps
            // as they are.
            existingPipeline.PipelineDescription = pipeline.PipelineDescription;
            existingPipeline.PipelineDescriptionIconColor = pipeline.PipelineDescriptionIconColor;
            existingPipeline.PipelineName = pipeline.PipelineName;

            // The merged pipeline is written back through the same PostPipeline path that a full
            // save uses.
            ExecuteSqlCommandResult sqlCommandResult = await _pipelineService.PostPipeline (connectionCredentials, existingPipeline)
                                                                      .ConfigureAwait (false);

            string pipelineId = sqlCommandResult.Output[SqlCommandOutputParams.OutputID];
            // Returns the merged object held in memory, not a fresh reload as PostPipeline does.
            return Ok (existingPipeline);
        }
        catch (Exception e)
        {
            Log.Error (e, "Error in method SavePipelineOptions()");
            return BadRequest ("The process pipeline could not be saved.");
        }
    }

    [RequiresDesignerIntegrationRight]
    [HttpPost, Route ("{server}/{cluster}/copy")]
    public async Task<ActionResult<string>> CopyPipeline (string server, string cluster, [FromBody] CopyPipelineModel model)
    {
        try
        {
            ConnectionCredentials connectionCredentials = GetConnectionCredentials (server, cluster);
            // The copy is driven entirely by the request model, including the target ID.
            await _pipelineService.CopyPipeline (connectionCredentials, model).ConfigureAwait (false);
        }
        catch (Exception e)
        {
            Log.Error (e, "Error in method CopyPipeline()");
            return BadRequest ("The process pipeline could not be copied.");
        }

        // The response echoes TargetPipelineID from the request rather than a value read back from
        // storage.
        return Ok (model.TargetPipelineID);
    }

    [RequiresIntegrationRight]
    [HttpPatch, Route("{server}/{cluster}/{pipelineId}/start")]
    public async Task<ActionResult<string>> StartPipeline (string server, string cluster, string pipelineId)
    {
        try
        {
            ConnectionCredentials connectionCredentials = GetConnectionCredentials (server, cluster);
            Pipeline pipeline = await _pipelineService.GetPipeline (connectionCredentials, pipelineId).ConfigureAwait (false);
            // Checking existence first turns an unknown ID into a 400 before any task is built.
            if (pipeline == null)
            {
                return BadRequest("Pipeline does not exist");
            }
            // The manual run is recorded against the username taken from the resolved credentials.
            string user = connectionCredentials.Username;

            // The task settings are built from server, cluster, pipeline ID and user. Ok is
            // returned as soon as EnqueueManualTask completes, and no execution ID is handed back
            // to the caller.
            TaskSettings taskSettings = TaskSettings.CreateManualTask (connectionCredentials.ServerName, connectionCredentials.ClusterName, pipelineId, user);
            await _pipelineHandler.EnqueueManualTask (taskSettings).ConfigureAwait (false);
            
            return Ok ();
        }
        catch (Exception e)
        {
            Log.Error (e, "Error in method StartProcessPipelineAsync()");
            return BadRequest (e.Message);
        }
    }

    [RequiresIntegrationRight]
    [HttpPatch, Route ("{server}/{cluster}/{pipelineID}/stop")]
    public async Task<IActionResult> StopProcessPipelineAsync(string server, string cluster, string pipelineID)
    {
        try
        {
            ConnectionCredentials connectionCredentials = GetConnectionCredentials (server, cluster);
            // This action has no existence check and stops the pipeline by ID directly.
            await _pipelineHandler.StopPipeline (connectionCredentials, pipelineID);
        }
        catch
        {
            // The bare catch takes every exception without logging it and maps it to a fixed 400
            // message.
            return BadRequest ("Job could not be stopped.");
        }

        // The text says only that a stop was requested; it does not confirm that the run has
        // ended.
        return Ok ("Requested to stop the job.");
    }

    [RequiresIntegrationRight]
    [HttpGet, Route ("{server}/{cluster}/{executionId}/status")]
    public async Task<ActionResult<string>> GetPipelineExecutionStatus(string server, string cluster, string executionId)
    {
        try
        {
            ConnectionCredentials connectionCredentials = GetConnectionCredentials (server, cluster);
            // Takes an execution ID, not a pipeline ID, and reads the main log entry of that
            // execution.
            PipelineLog pipelineLog = await _pipelineLogService.GetMainPipelineExecutionLog (connectionCredentials, executionId).ConfigureAwait (false);
            if (pipelineLog == null)
            {
                return BadRequest ("Requested Pipeline Execution doesn't exist.");
            }
            // The body is just the StatusCODE of the main log entry.
            return Ok (pipelineLog.StatusCODE);
        }
        catch (Exception e)
        {
            Log.Error (e, "Error in method GetProcessExecutionStatus()");
            return BadRequest ("Job status could not be retrieved.");
        }
    }

    [RequiresDesignerIntegrationRight]
    [HttpDelete, Route("{server}/{cluster}/{pipelineId}")]
    public async Task<IActionResult> DeletePipeline(string server, string cluster, string pipelineId)
    {
        // This action has no try/catch, so exceptions from the services are not turned into
        // BadRequest here.
        ConnectionCredentials connectionCredentials = GetConnectionCredentials(server, cluster);
        Pipeline pipeline = await _pipelineService.GetPipeline(connectionCredentials, pipelineId).ConfigureAwait(false);
        if (pipeline == null)
        {
            return BadRequest("Process pipeline not found.");
        }

        // A running pipeline cannot be deleted, and the running state is taken from the pipeline
        // log.
        bool isPipelineRunning = await _pipelineLogService.IsPipelineRunning (connectionCredentials, pipelineId).ConfigureAwait (false);
        if (isPipelineRunning)
        {
            return BadRequest ("Pipeline cannot be deleted because it is in the process of execution. Pipeline execution must be stopped before deletion. If a pipeline can't be stopped manually it might be needed to restart the RENLAREL service.");
        }

        // Deletes by the PipelineID of the pipeline just loaded from the route value.
        await _pipelineService.DeletePipeline (connectionCredentials, pipeline.PipelineID).ConfigureAwait (false);
        
        // A successful delete answers 204 with no body.
        return NoContent();
    }

    [RequiresDesignerIntegrationRight]
    [HttpGet, Route ("{server}/{cluster}/{pipelineId}/export/{outputForSqlServer}")]
    public async Task<FileContentResult> ExportPipeline (
        string server, string cluster, string pipelineId, ExportObjectFileTypes outputForSqlServer)
    {
        ConnectionCredentials connectionCredentials = GetConnectionCredentials (server, cluster);

        // The route segment outputForSqlServer is bound to ExportObjectFileTypes and passed to the
        // service as the export type.
        FileContentResult fileContentResult = await _importExportService
                                                    .ExportPipeline (connectionCredentials, pipelineId, outputForSqlServer)
                                                    .ConfigureAwait (false);

        // A new file result is built from the service's bytes and content type, so the
        // FileDownloadName of the service's result is not carried over.
        return File (fileContentResult.FileContents, fileContentResult.ContentType);
    }

    /// <summary>
    /// Raises the request body limit for this upload to 104857600 bytes, which is 100 MiB.
    /// </summary>
    [RequestSizeLimit(104857600)]
    [RequiresDesignerIntegrationRight]
    [HttpPost, Route("{server}/{cluster}/{pipelineId}/import")]
    public async Task<ActionResult<RenlarelHttpResponse>> ImportPipeline (
        string server, string cluster, string pipelineId, [FromForm] IFormFile objectFile)
    {
        ConnectionCredentials connectionCredentials = GetConnectionCredentials (server, cluster);

        // objectFile is bound from the multipart form and goes to the import service together with
        // the target pipelineId.
        ExecuteSqlCommandResult importResult = await _importExportService.ImportPipeline(connectionCredentials, pipelineId, objectFile)
            .ConfigureAwait(false);

        // The base class's RenlarelResponse wraps the SQL command result in the declared
        // RenlarelHttpResponse result.
        return RenlarelResponse(importResult);
    }
}
