/*
 * Exposes endpoints to list, save, copy, reorder, delete, export and import formats within one
 * cluster, addressed by server and cluster in the route. Each action builds connection credentials
 * from those two values and forwards the request to the format service or, for export and import,
 * to the import/export service. Reads need the cluster read right, every change and the export
 * need the cluster write right, and import needs the database administrator right. Several actions
 * return the submitted data or a bare status rather than a RenlarelResponse wrapper.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using RENLAREL.Attributes.Authorize;
using RENLAREL.Extensions;
using RENLAREL.Filters.Action;
using RENLAREL.Models.Controllers;
using RENLAREL.Models.DatabaseSettings;
using RENLAREL.Models.ImportExport;
using RENLAREL.Models.Planning;
using RENLAREL.Models.Users;
using RENLAREL.Services;
using System.Linq;
using System.Threading.Tasks;

namespace RENLAREL.Controllers.Planning;

/// <summary>
/// Applied at class level without argument names, so it covers every action below.
/// </summary>
[PreventNullOrEmptyArguments()]
public class FormatsController(
    IResponseService responseService,
    IFormatService formatService,
    IImportExportService importExportService) : RENLARELController(responseService)
{
    private readonly IFormatService _formatService = formatService;
    private readonly IImportExportService _importExportService = importExportService;

    [HttpGet]
    [RequiresPlanningReadRight(UserPlanningRights.CLUSTER)]
    [Route("{server}/{cluster}")]
    public async Task<System.Collections.Generic.IReadOnlyCollection<Format>> GetFormats(string server, string cluster)
    {
        var credentials = GetConnectionCredentials(server, cluster);
        // ToData unwraps the service result, so the list is returned directly as the response body
        // without a wrapper.
        var result = await _formatService.GetFormats(credentials).ToData();
        return result;
    }

    [HttpPost]
    [RequiresPlanningWriteRight(UserPlanningRights.CLUSTER)]
    [Route("{server}/{cluster}")]
    public async Task<IActionResult> PostFormat(string server, string cluster, [FromBody] Format format)
    {
        var credentials = GetConnectionCredentials(server, cluster);

        await _formatService.UpdateFormat(credentials, format);

        // Responds with the posted format itself, not with a result from UpdateFormat.
        return Ok(format);
    }

    [HttpPost]
    [RequiresPlanningWriteRight(UserPlanningRights.CLUSTER)]
    [Route("{server}/{cluster}/copy")]
    public async Task<ActionResult<RenlarelHttpResponse>> CopyFormat(string server, string cluster, [FromBody] CopyModel copyModel)
    {
        var credentials = GetConnectionCredentials(server, cluster);
        var result = await _formatService.CopyFormat(credentials, copyModel);

        return RenlarelResponse(result);
    }

    [HttpPatch]
    [RequiresPlanningWriteRight(UserPlanningRights.CLUSTER)]
    [Route("{server}/{cluster}")]
    public async Task<ActionResult<System.Collections.Generic.IEnumerable<Format>>> UpdateFormats(string server, string cluster, System.Collections.Generic.IEnumerable<Format> models)
    {
        var credentials = GetConnectionCredentials(server, cluster);

        // ToListAsync drives the sequence from UpdateFormats to its end, so each format has been
        // updated before Ok echoes the submitted models.
        await _formatService.UpdateFormats(credentials, models).ToListAsync();

        return Ok(models);
    }

    /// <summary>
    /// POST, PATCH, PUT and DELETE share this route and are told apart only by HTTP method; PUT is
    /// the one that moves a format.
    /// </summary>
    [HttpPut]
    [RequiresPlanningWriteRight(UserPlanningRights.CLUSTER)]
    [Route("{server}/{cluster}")]
    public async Task<IActionResult> MoveFormat(string server, string cluster, [FromBody] MoveFormatModel moveFormatModel)
    {
        var credentials = GetConnectionCredentials(server, cluster);

        await _formatService.MoveFormat(credentials, moveFormatModel);

        return Ok();
    }

    [HttpDelete]
    [RequiresPlanningWriteRight(UserPlanningRights.CLUSTER)]
    [Route("{server}/{cluster}")]
    public async Task<IActionResult> DeleteFormat(string server, string cluster, string formatID)
    {
        var credentials = GetConnectionCredentials(server, cluster);
        await _formatService.DeleteFormat(credentials, formatID);

        // Returns 204 with no body once DeleteFormat has finished.
        return NoContent();
    }

    /// <summary>
    /// Export is gated on the cluster write right, not the read right, and the file is sent with
    /// the content type chosen by the service.
    /// </summary>
    [HttpGet]
    [RequiresPlanningWriteRight(UserPlanningRights.CLUSTER)]
    [Route("{server}/{cluster}/{formatId}/export/{outputForSqlServer}")]
    public async Task<FileContentResult> ExportFormat(string server, string cluster, string formatId, ExportObjectFileTypes outputForSqlServer)
    {
        var credentials = GetConnectionCredentials(server, cluster);
        var result = await _importExportService.ExportFormat(credentials, formatId, outputForSqlServer);

        return File(result.FileContents, result.ContentType);
    }

    /// <summary>
    /// Import is limited to database administrators and to request bodies up to 104,857,600 bytes.
    /// </summary>
    [HttpPost]
    [RequiresDatabaseAdministratorRight]
    [RequestSizeLimit(100 * 1024 * 1024)]
    [Route("{server}/{cluster}/{formatId}/import")]
    public async Task<ActionResult<RenlarelHttpResponse>> ImportFormat(string server, string cluster, string formatId, [FromForm] IFormFile objectFile)
    {
        var credentials = GetConnectionCredentials(server, cluster);
        var result = await _importExportService.ImportFormat(credentials, formatId, objectFile);

        return RenlarelResponse(result);
    }
}
