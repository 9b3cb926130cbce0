/*
 * Serves HTTP endpoints for one factory's product lines and for the factory itself, each routed
 * under server, cluster and factory. Each action turns a server and cluster into connection
 * credentials through the base controller. It hands them to the product line, import/export, user
 * or cluster services, then wraps the outcome with RenlarelResponse or returns a raw value.
 * Actions with permission attributes rely on those. Copy and move carry none and check the user's
 * rights on source and target through the user service before changing anything.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using RENLAREL.Attributes.Authorize;
using RENLAREL.Extensions;
using RENLAREL.Helpers;
using RENLAREL.Models;
using RENLAREL.Models.Controllers;
using RENLAREL.Models.ImportExport;
using RENLAREL.Models.Planning;
using RENLAREL.Models.Planning.ProductLine;
using RENLAREL.Models.Users;
using RENLAREL.Services;
using RENLAREL.Services.Planning;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RENLAREL.Controllers.Planning;

/// <summary>
/// The response service goes to the base controller; the other constructor parameters are kept in
/// the fields below.
/// </summary>
public class FactoryController(
  IResponseService responseService,
  IClusterConnector clusterConnector,
  IImportExportService importExportService,
  IProductLineService productLineService,
  IUserService userService) : RENLARELController(responseService)
{
    private readonly IClusterConnector _clusterConnector = clusterConnector;
    private readonly IImportExportService _importExportService = importExportService;
    private readonly IProductLineService _productLineService = productLineService;
    private readonly IUserService _userService = userService;

    [HttpGet]
    [RequiresPlanningReadRight(UserPlanningRights.FACTORY)]
    [Route("{server}/{cluster}/{factoryId}/productLines")]
    public async Task<ActionResult<RenlarelHttpResponse<System.Collections.Generic.IReadOnlyCollection<ProductLine>>>> GetProductLines(string server, string cluster, string factoryId)
    {
        var credentials = GetConnectionCredentials(server, cluster);
        var result = await _productLineService.GetProductLines(credentials, factoryId);

        return RenlarelResponse(result);
    }

    [HttpPost]
    [RequiresPlanningWriteRight(UserPlanningRights.FACTORY)]
    [Route("{server}/{cluster}/{factoryId}/productLines")]
    public async Task<ActionResult<RenlarelHttpResponse>> CreateProductLine(string server, string cluster, string factoryId, [FromBody] AddProductLineModel createProductLineModel)
    {
        var credentials = GetConnectionCredentials(server, cluster);
        // The route factoryId is not passed on; the target factory comes only from the body model.
        var result = await _productLineService.CreateProductLine(credentials, createProductLineModel);

        return RenlarelResponse(result);
    }

    [HttpDelete]
    [RequiresPlanningWriteRight(UserPlanningRights.PRODUCTLINE)]
    [Route("{server}/{cluster}/{factoryID}/productLines/{productLineID}")]
    public async Task<ActionResult<RenlarelHttpResponse>> DeleteProductLine(string server, string cluster, string factoryID, string productLineID)
    {
        var credentials = GetConnectionCredentials(server, cluster);
        var result = await _productLineService.DeleteProductLine(credentials, factoryID, productLineID);

        return RenlarelResponse(result);
    }

    [HttpGet]
    [RequiresPlanningReadRight(UserPlanningRights.FACTORY)]
    [Route("{server}/{cluster}/{factoryId}/productLines/grid")]
    public async Task<ActionResult<RenlarelHttpResponse<System.Collections.Generic.IReadOnlyCollection<ProductLine>>>> GetProductLinesGridData(string server, string cluster, string factoryId)
    {
        var credentials = GetConnectionCredentials(server, cluster);
        // Gives the same result as GetProductLines; only the route differs.
        var result = await _productLineService.GetProductLines(credentials, factoryId);

        return RenlarelResponse(result);
    }

    [HttpPatch]
    [RequiresPlanningWriteRight(UserPlanningRights.FACTORY)]
    [Route("{server}/{cluster}/{factoryId}/productLines/grid")]
    public async Task<ActionResult<IReadOnlyCollection<ProductLine>>> UpdateProductLinesGridData(string server, string cluster, string factoryId, [FromForm] ProductLine[] models)
    {
        // A missing or unbindable form array returns 400 before any credentials are built.
        if (models is null)
        {
            return BadRequest();
        }

        var credentials = GetConnectionCredentials(server, cluster);

        // Models are posted one at a time in array order; the loop stops at the first failure.
        foreach(var model in models)
        {
            var result = await _productLineService.PostProductLine(credentials, factoryId, model);

            if (!HttpStatusCodeHelper.IsSuccessStatusCode(result.StatusCode))
            {
                // Returns that failed result as it is. Models earlier in the array have already
                // been posted.
                return RenlarelResponse(result).Result;
            }
        }

        // Echoes the submitted models rather than reading them back from the service.
        return Ok(models);
    }

    [HttpGet]
    [RequiresPlanningReadRight(UserPlanningRights.FACTORY)]
    [Route("{server}/{cluster}/{factoryId}/editable")]
    public async Task<ActionResult<RenlarelHttpResponse<System.Collections.Generic.IReadOnlyCollection<ProductLine>>>> GetEditableProductLines(string server, string cluster, string factoryId)
    {
        var credentials = GetConnectionCredentials(server, cluster);
        var result = await _productLineService.GetEditableProductLines(credentials, factoryId);

        return RenlarelResponse(result);
    }

    [HttpGet]
    [RequiresPlanningReadRight(UserPlanningRights.FACTORY)]
    [Route("{server}/{cluster}/{factoryId}/productLines/next-id")]
    public async Task<string> GetNextProductLineID(string server, string cluster, string factoryId)
    {
        var credentials = GetConnectionCredentials(server, cluster);
        // Asks the cluster for the next free product line ID of this factory and takes the first
        // returned row.
        var result = await _clusterConnector.GetDyn(credentials, "sx_pf_GET_Info_NextFreeProductLineID", new { FactoryID = factoryId }).ToData();

        var firstResult = result.FirstOrDefault();
        // Falls back to "1" when no row comes back, the column is absent, or its value is not a
        // string. For example, a numeric value of 5 yields "1", not "5".
        return firstResult != null && firstResult.TryGetValue("NextFreeProductLineID", out var value) && value is string nextId ? nextId : "1";
    }

    [HttpPost]
    [Route("{server}/{cluster}/{factoryId}/productLines/copy")]
    public async Task<ActionResult<RenlarelHttpResponse>> CopyProductLine(string server, string cluster, string factoryId, [FromBody] AddProductLineModel addProductLineModel)
    {
        // A missing body throws ArgumentNullException here instead of returning 400.
        ArgumentNullException.ThrowIfNull(addProductLineModel);

        // Credentials come from the body's CurrentServer and CurrentCluster; the server and
        // cluster in the route are not used.
        var credentials = GetConnectionCredentials(addProductLineModel.CurrentServer, addProductLineModel.CurrentCluster);

        var hasWritePermissionToTargetFactory = await _userService.HasWriteRightsToPlanningObject(credentials, new PlanningContext { Factory = addProductLineModel.TargetFactoryID });
        // For the source product line, only read rights are checked, so a readable line may be
        // copied into a factory the user can write to.
        var hasWritePermissionToSourceProductLine = await _userService.HasReadRightsToPlanningObject(credentials, new PlanningContext { Factory = addProductLineModel.SourceFactoryID, ProductLine = addProductLineModel.SourceProductLineID });
        // Both checks must pass; either failing returns 403 and nothing is copied.
        if (!hasWritePermissionToTargetFactory || !hasWritePermissionToSourceProductLine)
        {
            return Forbid();
        }

        var result = await _productLineService.CopyProductLine(credentials, addProductLineModel);

        return RenlarelResponse(result);
    }

    [HttpPut]
    [Route("{server}/{cluster}/{factoryId}/productLines/move")]
    public async Task<ActionResult<RenlarelHttpResponse>> MoveProductLine(string server, string cluster, string factoryId, [FromBody] MoveProductLineModel moveProductLineModel)
    {
        var credentials = GetConnectionCredentials(server, cluster);

        // A move needs write rights on both the target factory and the source product line, since
        // the source loses the line.
        var hasWritePermissionToTargetFactory = await _userService.HasWriteRightsToPlanningObject(credentials, new PlanningContext { Factory = moveProductLineModel.TargetFactoryID });
        var hasWritePermissionToSourceProductLine = await _userService.HasWriteRightsToPlanningObject(credentials, new PlanningContext { Factory = moveProductLineModel.SourceFactoryID, ProductLine = moveProductLineModel.SourceProductLineID });
        if (!hasWritePermissionToTargetFactory || !hasWritePermissionToSourceProductLine)
        {
            return Forbid();
        }

        var result = await _productLineService.MoveProductLine(credentials, moveProductLineModel);

        return RenlarelResponse(result);
    }

    [HttpGet]
    [Route("{server}/{cluster}/{factoryId}/Export/{outputForSqlServer}")]
    public async Task<IActionResult> ExportFactory(string server, string cluster, string factoryId, ExportObjectFileTypes outputForSqlServer)
    {
        var credentials = GetConnectionCredentials(server, cluster);

        // When the service reports export as unavailable for this factory, the request gets 403
        // rather than an empty file.
        var isAvailable = await _importExportService.IsExportAvailable(credentials, factoryId: factoryId);
        if (!isAvailable)
        {
            return Forbid();
        }

        // The route's file type value picks the export format passed to the service.
        var result = await _importExportService.ExportFactory(credentials, factoryId, outputForSqlServer);

        // The file is returned with the service's content type and no download name.
        return File(result.FileContents, result.ContentType);
    }

    [HttpPost]
    [RequestSizeLimit(100 * 1024 * 1024)]
    [RequiresDatabaseAdministratorRight]
    [Route("{server}/{cluster}/{factoryId}/Import")]
    public async Task<ActionResult<RenlarelHttpResponse>> ImportFactory(string server, string cluster, string factoryId, [FromForm] IFormFile planningObjectFile)
    {
        var credentials = GetConnectionCredentials(server, cluster);

        // The uploaded form file goes to the import service as it is; this action does no checks
        // of its own on the file.
        var result = await _importExportService.ImportFactory(credentials, factoryId, planningObjectFile);
        return RenlarelResponse(result);
    }
}
