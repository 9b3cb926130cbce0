/*
 * Serves HTTP endpoints for one product addressed by server, cluster, factory, product line and
 * product route segments. It covers the product record, its spreadsheet, value series, time IDs,
 * user statements, import and export, and a file and directory store. Each action, directly or
 * through TransferPlanningFile, first turns server and cluster into connection credentials and
 * then hands the identifiers, usually wrapped in a PlanningContext, to an injected service. Some
 * actions return the service result through the RenlarelResponse helper, and others return plain
 * status results or raw data. The file actions treat the store as a flat list where an entry's
 * location is its Filepath and a directory's own path is Filepath plus FileName plus a trailing
 * slash, and listing, duplicate checks, deletion and transfers all build and compare paths that
 * way.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using RENLAREL.Attributes.Authorize;
using RENLAREL.DTOs.Planning;
using RENLAREL.Extensions;
using RENLAREL.Helpers;
using RENLAREL.Models;
using RENLAREL.Models.Controllers;
using RENLAREL.Models.ImportExport;
using RENLAREL.Models.Integration.FileExplorer;
using RENLAREL.Models.Planning;
using RENLAREL.Models.Planning.PDT;
using RENLAREL.Services;
using RENLAREL.Services.Planning.PDT;
using DirectoryModel = RENLAREL.Models.Planning.DirectoryModel;
using Product = RENLAREL.Models.Planning.Product;
using Users = RENLAREL.Models.Users;

namespace RENLAREL.Controllers.Planning;

public class ProductController : RENLARELController
{
    /// <summary>
    /// Minimum character count for a user statement. With 5, "check" passes and "ok" gets a 400.
    /// Both the read statement endpoint and the product data table save enforce it.
    /// </summary>
    private const int MinStatementLength = 5;
    /// <summary>
    /// Used directly only by DeleteTimeIDs, which calls a stored procedure itself instead of going
    /// through the product service.
    /// </summary>
    private readonly IClusterConnector _clusterConnector;
    private readonly IProductService _productService;
    private readonly IFileService _fileService;
    private readonly IImportExportService _importExportService;
    private readonly IUserPreferenceService _userPreferenceService;
    private readonly IFileValidatorService _fileValidatorService;
    /// <summary>
    /// Used only by TransferPlanningFile, which checks write rights to the planning object inside
    /// the helper, in addition to the attribute on the move and copy actions.
    /// </summary>
    private readonly IUserService _userService;

    public ProductController(
        IResponseService responseService,
        IClusterConnector clusterConnector,
        IProductService productService,
        IFileService fileService,
        IImportExportService importExportService,
        IUserPreferenceService userPreferenceService,
        IFileValidatorService fileValidatorService,
        IUserService userService) : base(responseService)
    {
        _clusterConnector = clusterConnector;
        _productService = productService;
        _importExportService = importExportService;
        _fileService = fileService;
        _userPreferenceService = userPreferenceService;
        _fileValidatorService = fileValidatorService;
        _userService = userService;
    }

    /// <summary>
    /// Reads one product. The three route ids are packed into a PlanningContext for the service
    /// call.
    /// </summary>
    [HttpGet]
    [RequiresPlanningReadRight(Users.UserPlanningRights.PRODUCTLINE)]
    [Route("{server}/{cluster}/{factoryId}/{productLineId}/{productId}")]
    public async Task<ActionResult<RenlarelHttpResponse<RENLAREL.Models.Planning.Product>>> GetProduct(
        string server,
        string cluster,
        string factoryId,
        string productLineId,
        string productId)
    {
        var connectionCredentials = GetConnectionCredentials(server, cluster);
        var result = await _productService.GetProduct(connectionCredentials,
            new PlanningContext { Factory = factoryId, ProductLine = productLineId, Product = productId });
        return RenlarelResponse(result);
    }

    /// <summary>
    /// Writes the product from the body under the factory and product line taken from the route.
    /// </summary>
    [HttpPost]
    [RequiresPlanningWriteRight(Users.UserPlanningRights.PRODUCTLINE)]
    [Route("{server}/{cluster}/{factoryId}/{productLineId}/{productId}")]
    public async Task<ActionResult<RenlarelHttpResponse>> PostProduct(
        string server,
        string cluster,
        string factoryId,
        string productLineId,
        string productId,
        [FromBody] RENLAREL.Models.Planning.Product product)
    {
        var connectionCredentials = GetConnectionCredentials(server, cluster);
        var result = await _productService.PostProduct(connectionCredentials, factoryId, productLineId, product);
        return RenlarelResponse(result);
    }

    /// <summary>
    /// The culture segment is passed through to spreadsheet generation.
    /// </summary>
    [HttpGet]
    [RequiresPlanningReadRight(Users.UserPlanningRights.PRODUCTLINE)]
    [Route("{server}/{cluster}/{factoryId}/{productLineId}/{productId}/pdt/{culture}")]
    public async Task<ActionResult<RenlarelHttpResponse<Spreadsheet>>> GetSpreadsheet(string server,
        string cluster,
        string factoryId, string productLineId, string productId, string culture)
    {
        var connectionCredentials = GetConnectionCredentials(server, cluster);
        // The service returns the generated sheet and the SQL results of producing it as a tuple,
        // and both are handed to the response helper so the caller gets the sheet together with
        // the command outcomes.
        var (spreadsheet, sqlResults) = await _productService.GenerateSpreadsheet(connectionCredentials,
            new PlanningContext { Factory = factoryId, ProductLine = productLineId, Product = productId },
            culture);

        return RenlarelResponse(sqlResults, spreadsheet);
    }

    [HttpPost]
    [RequiresPlanningWriteRight(Users.UserPlanningRights.PRODUCTLINE)]
    [Route("{server}/{cluster}/{factoryId}/{productLineId}/{productId}/valueseries")]
    public async Task<ActionResult<RenlarelHttpResponse>> PostValueSeries(
        string server,
        string cluster,
        string factoryId,
        string productLineId,
        string productId,
        [FromBody] ValueSeries[] valueSeries)
    {
        // A null body yields 400 before credentials are resolved or anything is written.
        if (valueSeries == null) return BadRequest();
        var connectionCredentials = GetConnectionCredentials(server, cluster);

        var result = await _productService.PostValueSeries(connectionCredentials, valueSeries);
        return RenlarelResponse(result);
    }

    [HttpPut]
    [RequiresPlanningWriteRight(Users.UserPlanningRights.PRODUCTLINE)]
    [Route("{server}/{cluster}/{factoryId}/{productLineId}/{productId}/valueseries/move")]
    public async Task<IActionResult> MoveValueSeries(
        string server,
        string cluster,
        string factoryId,
        string productLineId,
        string productId,
        [FromBody] MoveValueSeriesModel moveValueSeriesModel)
    {
        if (moveValueSeriesModel == null) return BadRequest();

        var connectionCredentials = GetConnectionCredentials(server, cluster);
        // No result from the service is read here, so the response is 200 once the awaited call
        // finishes without throwing.
        await _productService.MoveValueSeries(connectionCredentials, moveValueSeriesModel);

        return Ok();
    }
    
    /// <summary>
    /// Deletion is mapped to PUT with the series to remove in the body. The route ids become the
    /// context the service deletes from.
    /// </summary>
    [HttpPut]
    [RequiresPlanningWriteRight(Users.UserPlanningRights.PRODUCTLINE)]
    [Route("{server}/{cluster}/{factoryId}/{productLineId}/{productId}/valueseries")]
    public async Task<ActionResult<RenlarelHttpResponse>> DeleteValueSeries(
        string server,
        string cluster,
        string factoryId,
        string productLineId,
        string productId,
        [FromBody] ValueSeries[] valueSeries)
    {
        var context = new PlanningContext
        {
            Factory = factoryId,
            ProductLine = productLineId,
            Product = productId
        };

        var connectionCredentials = GetConnectionCredentials(server, cluster);

        var result = await _productService.DeleteValueSeries(connectionCredentials, context, valueSeries);
        return RenlarelResponse(result);
    }

    /// <summary>
    /// Returns the series collection as is rather than through the response wrapper, so the grid
    /// receives a bare array.
    /// </summary>
    [HttpGet]
    [RequiresPlanningReadRight(Users.UserPlanningRights.PRODUCTLINE)]
    [Route("{server}/{cluster}/{factoryId}/{productLineId}/{productId}/valueseries/grid")]
    public async Task<IReadOnlyCollection<ValueSeries>> GetValueSeriesGridData(string server,
        string cluster,
        string factoryId,
        string productLineId,
        string productId)
    {
        var context = new PlanningContext
        {
            Factory = factoryId,
            ProductLine = productLineId,
            Product = productId
        };

        var connectionCredentials = GetConnectionCredentials(server, cluster);

        var planningObjects = await _productService.GetValueSeries(connectionCredentials, context).ToData();

        return planningObjects;
    }

    /// <summary>
    /// Saves edited grid rows through the same service call that PostValueSeries uses.
    /// </summary>
    [HttpPatch]
    [RequiresPlanningWriteRight(Users.UserPlanningRights.PRODUCTLINE)]
    [Route("{server}/{cluster}/{factoryId}/{productLineId}/{productId}/valueseries/grid")]
    public async Task<ActionResult<IReadOnlyCollection<ValueSeries>>> UpdateValueSeriesGridData(
        string server,
        string cluster,
        string factoryId,
        string productLineId,
        string productId,
        ValueSeries[] models)
    {
        if (models == null) return BadRequest();

        var connectionCredentials = GetConnectionCredentials(server, cluster);

        var results = await _productService.PostValueSeries(connectionCredentials, models);

        // One failing result is enough to switch the response. For example, statuses 200, 200 and
        // 500 return all three results through the response helper, unwrapped from its
        // ActionResult with .Result. Only when every result is a success are the submitted rows
        // echoed back with 200.
        if (results.Any(result => !HttpStatusCodeHelper.IsSuccessStatusCode(result.StatusCode)))
        {
            return RenlarelResponse(results).Result;
        }

        return Ok(models);
    }

    /// <summary>
    /// Same save-then-check pattern as the value series grid update, here for time IDs.
    /// </summary>
    [HttpPost]
    [RequiresPlanningWriteRight(Users.UserPlanningRights.PRODUCTLINE)]
    [Route("{server}/{cluster}/{factoryId}/{productLineId}/{productId}/timeid")]
    public async Task<ActionResult<IEnumerable<TimeId[]>>> PostTimeIDs(
        string server,
        string cluster,
        string factoryId,
        string productLineId,
        string productId,
        [FromBody] TimeId[] timeIDs)
    {
        if (timeIDs == null) return BadRequest();

        var connectionCredentials = GetConnectionCredentials(server, cluster);

        var results = await _productService.PostTimeIDs(connectionCredentials, timeIDs);

        // Any non-success status among the results returns the full result set through the helper.
        // Otherwise the posted time IDs are echoed back with 200.
        if (results.Any(result => !HttpStatusCodeHelper.IsSuccessStatusCode(result.StatusCode)))
        {
            return RenlarelResponse(results).Result;
        }

        return Ok(timeIDs);
    }

    /// <summary>
    /// Returns the product's time IDs directly for the grid, without the response wrapper.
    /// </summary>
    [HttpGet]
    [RequiresPlanningReadRight(Users.UserPlanningRights.PRODUCTLINE)]
    [Route("{server}/{cluster}/{factoryId}/{productLineId}/{productId}/timeid/grid")]
    public async Task<IReadOnlyCollection<TimeId>> GetTimeIDsGridData(string server,
        string cluster,
        string factoryId,
        string productLineId,
        string productId)
    {
        var context = new PlanningContext
        {
            Factory = factoryId,
            ProductLine = productLineId,
            Product = productId
        };

        var connectionCredentials = GetConnectionCredentials(server, cluster);

        var planningObjects = await _productService.GetTimeIDs(connectionCredentials, context).ToData();

        return planningObjects;
    }

    /// <summary>
    /// Grid variant of PostTimeIDs. A null body gives 400, and on success the submitted rows are
    /// echoed back.
    /// </summary>
    [HttpPatch]
    [RequiresPlanningWriteRight(Users.UserPlanningRights.PRODUCTLINE)]
    [Route("{server}/{cluster}/{factoryId}/{productLineId}/{productId}/timeid/grid")]
    public async Task<ActionResult<IReadOnlyCollection<TimeId>>> UpdateTimeIDsGridData(
        string server,
        string cluster,
        string factoryId,
        string productLineId,
        string productId,
        TimeId[] models)
    {
        var timeIDs = models;
        if (timeIDs == null) return BadRequest();

        var connectionCredentials = GetConnectionCredentials(server, cluster);

        var results = await _productService.PostTimeIDs(connectionCredentials, models);

        if (results.Any(result => !HttpStatusCodeHelper.IsSuccessStatusCode(result.StatusCode)))
        {
            return RenlarelResponse(results).Result;
        }

        return Ok(timeIDs);
    }

    /// <summary>
    /// Deletion is mapped to PUT with the time IDs to remove in the body.
    /// </summary>
    [HttpPut]
    [RequiresPlanningWriteRight(Users.UserPlanningRights.PRODUCTLINE)]
    [Route("{server}/{cluster}/{factoryId}/{productLineId}/{productId}/timeid")]
    public async Task<IActionResult> DeleteTimeIDs(
        string server,
        string cluster,
        string factoryId,
        string productLineId,
        string productId,
        [FromBody] TimeId[] timeIDs)
    {
        var connectionCredentials = GetConnectionCredentials(server, cluster);

        // Each element gets its own awaited stored procedure call, in array order, keyed by the
        // route ids plus that element's TimeID. Return values are not inspected, so the response
        // is 204 once all calls finish. If one call throws, earlier deletions stay and later ones
        // are not attempted.
        foreach (var t in timeIDs)
        {
            await _clusterConnector.ExecuteAsync(connectionCredentials, "sx_pf_DELETE_TimeID",
                new
                {
                    FactoryID = factoryId, ProductLineID = productLineId, ProductID = productId, TimeID = t.TimeID
                });
        }

        return NoContent();
    }

    /// <summary>
    /// Records a read statement for the product, taking the statement text as a plain parameter
    /// rather than a body.
    /// </summary>
    [HttpPost]
    [RequiresPlanningReadRight(Users.UserPlanningRights.PRODUCTLINE)]
    [Route("{server}/{cluster}/{factoryId}/{productLineId}/{productId}/statements/read")]
    public async Task<IActionResult> PostReadStatement(
        string server,
        string cluster,
        string factoryId,
        string productLineId,
        string productId,
        string statement)
    {
        var connectionCredentials = GetConnectionCredentials(server, cluster);
        // The product is loaded first because the decision below depends on its
        // ReadCommentMandatory flag.
        var product = (await _productService.GetProduct(connectionCredentials, new PlanningContext { Factory = factoryId, ProductLine = productLineId, Product = productId })).Data;
        // Rejected with 400 when the product does not demand read comments (value zero or
        // negative), or when the text is empty or shorter than MinStatementLength. With
        // ReadCommentMandatory 1 and "seen it" (7 characters), the statement is stored and 200 is
        // returned.
        if (product.ReadCommentMandatory <= 0 || string.IsNullOrEmpty(statement) || statement.Length < MinStatementLength)
        {
            return BadRequest();
        }

        var statementRequest = new RENLAREL.DTOs.Planning.Product.CreateUserStatementRequest()
        {
            ProductID = productId,
            ProductLineID = productLineId,
            FactoryID = factoryId,
            Statement = statement
        };

        await _productService.CreateReadStatement(connectionCredentials, statementRequest);

        return Ok();
    }

    /// <summary>
    /// Lists the user statements recorded for this product.
    /// </summary>
    [HttpGet]
    [RequiresPlanningReadRight(Users.UserPlanningRights.PRODUCTLINE)]
    [Route("{server}/{cluster}/{factoryId}/{productLineId}/{productId}/statements")]
    public async Task<ActionResult<RenlarelHttpResponse<IReadOnlyCollection<RENLAREL.DTOs.Planning.Product.UserStatementResponse>>>> GetStatements(
        string server,
        string cluster,
        string factoryId,
        string productLineId,
        string productId)
    {
        var connectionCredentials = GetConnectionCredentials(server, cluster);
        var result = await _productService.GetStatements(connectionCredentials, factoryId, productLineId, productId);
        return RenlarelResponse(result);
    }

    /// <summary>
    /// The last route segment binds to the ExportObjectFileTypes enum and selects the output format
    /// passed to the export service.
    /// </summary>
    [HttpGet]
    [Route("{server}/{cluster}/{factoryId}/{productLineId}/{productId}/Export/{outputForSqlServer}")]
    public async Task<IActionResult> ExportProduct(
        string server,
        string cluster,
        string factoryId,
        string productLineId,
        string productId,
        ExportObjectFileTypes outputForSqlServer)
    {
        var connectionCredentials = GetConnectionCredentials(server, cluster);

        var isAvailable =
            await _importExportService.IsExportAvailable(connectionCredentials, factoryId, productLineId, productId);
        // Availability is checked first, and a false result returns 403, so the export itself
        // never runs in that case.
        if (!isAvailable) return Forbid();

        var result = await _importExportService.ExportProduct(connectionCredentials, factoryId, productLineId,
            productId, outputForSqlServer);

        // Returns the exported bytes as a file with the content type supplied by the export
        // result.
        return File(result.FileContents, result.ContentType);
    }

    /// <summary>
    /// The request limit of 104,857,600 bytes (100 × 1024 × 1024) covers the whole multipart
    /// upload. This action carries the database administrator attribute instead of the planning
    /// write right used by the other write actions.
    /// </summary>
    [HttpPost]
    [RequestSizeLimit(104_857_600)]
    [RequiresDatabaseAdministratorRight]
    [Route("{server}/{cluster}/{factoryId}/{productLineId}/{productId}/Import")]
    public async Task<ActionResult<RenlarelHttpResponse>> ImportProduct(
        string server,
        string cluster,
        string factoryId,
        string productLineId,
        string productId,
        [FromForm] IFormFile planningObjectFile)
    {
        var connectionCredentials = GetConnectionCredentials(server, cluster);

        // The uploaded form file and the route ids go to the import service unchanged.
        var result = await _importExportService.ImportProduct(connectionCredentials, factoryId, productLineId,
            productId, planningObjectFile);
        return RenlarelResponse(result);
    }

    /// <summary>
    /// Saves edited product data table cells together with the product's user comment and a write
    /// statement. The order is fixed: checks and statement, then product record, then cells.
    /// </summary>
    [HttpPost]
    [RequiresPlanningWriteRight(Users.UserPlanningRights.PRODUCTLINE)]
    [Route("{server}/{cluster}/{factoryId}/{productLineId}/{productId}/pdt")]
    public async Task<ActionResult<RenlarelHttpResponse>> PostProductDataTable(
        string server,
        string cluster,
        string factoryId,
        string productLineId,
        string productId,
        [FromBody] PostPDTModel postPDTModel)
    {
        var connectionCredentials = GetConnectionCredentials(server, cluster);
        var context = new PlanningContext
        {
            Factory = factoryId,
            ProductLine = productLineId,
            Product = productId
        };

        // Product and value series are loaded before anything is written. The series are keyed by
        // ValueSeriesID so the cell parser can look each one up by id, and ToDictionary throws if
        // two series share an id.
        var product = await _productService.GetProduct(connectionCredentials, context).ToData();
        var valueSeries = (await _productService.GetValueSeries(connectionCredentials, context)).Data.ToDictionary(vs => vs.ValueSeriesID);

        // When the product demands write comments, the statement must be non-empty and at least
        // MinStatementLength long. A failing check returns 400 before any write, so a rejected
        // save leaves the product untouched.
        if (product.WriteCommentMandatory > 0)
        {
            var statement = postPDTModel.Statement;
            if (string.IsNullOrEmpty(statement) || statement.Length < MinStatementLength)
            {
                return BadRequest();
            }
            var statementRequest = new RENLAREL.DTOs.Planning.Product.CreateUserStatementRequest()
            {
                ProductID = productId,
                ProductLineID = productLineId,
                FactoryID = factoryId,
                Statement = postPDTModel.Statement
            };

            await _productService.CreateWriteStatement(connectionCredentials, statementRequest);
        }
        else
        {
            // Products without the requirement still get a statement call on every save, with a
            // request that carries no text, through CreateNoWriteMandatoryStatement.
            var statementRequest = new RENLAREL.DTOs.Planning.Product.CreateUserStatementRequest()
            {
                ProductID = productId,
                ProductLineID = productLineId,
                FactoryID = factoryId
            };

            await _productService.CreateNoWriteMandatoryStatement(connectionCredentials, statementRequest);
        }

        // A missing comment is sent as an empty string rather than null. The product is posted
        // before the cells are parsed and posted.
        product.CommentUser = postPDTModel.CommentUser ?? String.Empty;
        var postProductResult = await _productService.PostProduct(connectionCredentials, factoryId, productLineId, product);

        var parsePDTCellsModel = new ParsePDTCellsModel
        {
            Context = context,
            ValueSeries = valueSeries,
            ChangedCells = postPDTModel.ChangedCells,
            CellComments = postPDTModel.CellComments
        };
        // The changed cells and cell comments from the body go with the preloaded series map and
        // context to the parser. This runs even if the product post reported a failure, since that
        // result is not checked in between.
        var postPDTCellsResult = await _productService.ParseAndPostPDTCells(connectionCredentials, parsePDTCellsModel);

        // Both outcomes are collected in order, product first and cells second, and returned
        // together through the response helper.
        var results =
            new ReadOnlyCollection<ExecuteSqlCommandResult>(new List<ExecuteSqlCommandResult>
            {
                postProductResult,
                postPDTCellsResult
            });

        return RenlarelResponse<ExecuteSqlCommandResult>(results);
    }

    /// <summary>
    /// Lists the entries directly at one level of the product's file tree.
    /// </summary>
    [HttpGet]
    [RequiresPlanningReadRight(Users.UserPlanningRights.PRODUCTLINE)]
    [Route("{server}/{cluster}/{factoryId}/{productLineId}/{productId}/files-from-path")]
    public async Task<IEnumerable<FileMetadata>> GetFilesFromPath(
        string server,
        string cluster,
        string factoryId,
        string productLineId,
        string productId,
        [FromQuery] string path)
    {
        var connectionCredentials = GetConnectionCredentials(server, cluster);
        // A missing path becomes an empty string. Only entries whose Filepath equals it exactly
        // are returned, and deeper entries serve only to set HasSubDirectories.
        var filePath = path ?? string.Empty;
        return await GetFiles(connectionCredentials, factoryId, productLineId,
                productId, filePath)
            .ToListAsync();
    }

    /// <summary>
    /// Fetches the list once, then filters it and derives HasSubDirectories in memory against that
    /// same list, yielding one FileMetadata per entry at the requested level.
    /// </summary>
    private async IAsyncEnumerable<FileMetadata> GetFiles(ConnectionCredentials connectionCredentials,
        string factoryId, string productLineId, string productId, string path)
    {
        var allFilesPath = await _fileService.GetFileList(connectionCredentials, factoryId, productLineId, productId, path)
            .ToData();
        var filesMatchingProvidedPath = allFilesPath.Where(file => file.Filepath == path).ToList();
        foreach (var file in filesMatchingProvidedPath)
        {
            // A directory's own path is its Filepath plus FileName, e.g. Filepath "/a/" and
            // FileName "b" give "/a/b".
            string fullFilePath = $"{file.Filepath}{file.FileName}";
            // A directory has subdirectories when another directory's Filepath is longer than the
            // full path and starts with it. For example, a directory at "/a/b/" (length 5 > 4,
            // starts with "/a/b") marks "/a/b" as having children. Plain files never get the flag.
            var fileDto = new FileMetadata
            {
                Id = file.FileID,
                HasSubDirectories = file.IsDirectory && allFilesPath.Any(item =>
                    item.IsDirectory && item.Filepath.Length > fullFilePath.Length &&
                    item.Filepath.StartsWith(fullFilePath)),
                Name = file.FileNameWithExtension,
                IsDirectory = file.IsDirectory,
                Extension = file.FileExtension,
                DateModified = file.UploadedAt,
                ModifiedBy = file.UploadedBy
            };
            yield return fileDto;
        }
    }


    /// <summary>
    /// Passes "/" as the path and returns the service list as is, without the exact-Filepath
    /// filtering that GetFiles applies.
    /// </summary>
    [HttpGet]
    [RequiresPlanningReadRight(Users.UserPlanningRights.PRODUCTLINE)]
    [Route("{server}/{cluster}/{factoryId}/{productLineId}/{productId}/files")]
    public async Task<IReadOnlyCollection<RENLAREL.DTOs.Planning.PlanningFile>> GetAllFiles(
        string server,
        string cluster,
        string factoryId,
        string productLineId,
        string productId)
    {
        var connectionCredentials = GetConnectionCredentials(server, cluster);
        var files = await _fileService
            .GetFileList(connectionCredentials, factoryId, productLineId, productId, "/")
            .ToData();

        return files;
    }

    [HttpGet]
    [RequiresPlanningReadRight(Users.UserPlanningRights.PRODUCTLINE)]
    [Route("{server}/{cluster}/{factoryId}/{productLineId}/{productId}/files/{fileId}")]
    public async Task<ActionResult> DownloadFile(
        string server,
        string cluster,
        string factoryId,
        string productLineId,
        string productId,
        string fileId)
    {
        var connectionCredentials = GetConnectionCredentials(server, cluster);
        // A null result from the service becomes 404. Otherwise the service's result is returned
        // directly as the action result.
        if (await _fileService.GetFileContent(connectionCredentials, factoryId, productLineId, productId, fileId) is
            not { } file)
        {
            return NotFound();
        }

        return file;
    }

    [HttpPost]
    [RequiresPlanningWriteRight(Users.UserPlanningRights.PRODUCTLINE)]
    [Route("{server}/{cluster}/{factoryId}/{productLineId}/{productId}/files")]
    public async Task<IActionResult> UploadFile(
        string server, string cluster, string factoryId, string productLineId, string productId,
        [FromForm] UploadFileModel uploadFileModel, [FromQuery] string path)
    {
        // Model binding and validation errors on the form are returned as 400 with the model state
        // before any setting is read.
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        var connectionCredentials = GetConnectionCredentials(server, cluster);
        var filePath = path ?? string.Empty;
        // Allowed extensions come from a JSON user preference, falling back to the built-in
        // product file extension list. The size limit comes from a number preference, falling back
        // to 10.
        var allowedExtensions = await _userPreferenceService.GetJSONSetting(
            connectionCredentials,
            "PlanningPreferencesProductFileExtensions",
            RENLAREL.Constants.Planning.ProductFileExtensions);
        var fileSizeMbLimit = await _userPreferenceService.GetNumberSetting(connectionCredentials,
            "PlanningPreferencesProductFileSizeLimit", 10L);
        // Converts the megabyte setting to bytes. The default of 10 gives 10 × 1,048,576 =
        // 10,485,760 bytes.
        const int mbToBytesMultiplier = 1024 * 1024;
        // A file failing the extension or size check gets 400 with the model state, and nothing is
        // uploaded.
        if (!_fileValidatorService.ValidateFile(uploadFileModel.File, allowedExtensions, fileSizeMbLimit * mbToBytesMultiplier))
        {
            return BadRequest(ModelState);
        }

        await _fileService.UploadFile(connectionCredentials, factoryId, productLineId, productId, uploadFileModel, filePath);
        return Ok();
    }

    /// <summary>
    /// Thin wrapper around TransferPlanningFile with the Move operation. An empty directoryId
    /// targets the root.
    /// </summary>
    [HttpPatch]
    [RequiresPlanningWriteRight(Users.UserPlanningRights.PRODUCTLINE)]
    [Route("{server}/{cluster}/{factoryId}/{productLineId}/{productId}/files/{fileId}/move")]
    public async Task<IActionResult> MoveFile(string server, string cluster, string factoryId, string productLineId,
        string productId, string fileId, [FromQuery] string directoryId)
    {
        var result = await TransferPlanningFile(server, cluster, factoryId, productLineId,
            productId, fileId, directoryId, PlanningFileOperation.Move);
        return result;
    }

    /// <summary>
    /// Thin wrapper around TransferPlanningFile with the Copy operation. An empty directoryId
    /// targets the root.
    /// </summary>
    [HttpPatch]
    [RequiresPlanningWriteRight(Users.UserPlanningRights.PRODUCTLINE)]
    [Route("{server}/{cluster}/{factoryId}/{productLineId}/{productId}/files/{fileId}/copy")]
    public async Task<IActionResult> CopyFile(string server, string cluster, string factoryId, string productLineId,
        string productId, string fileId, [FromQuery] string directoryId)
    {
        var result = await TransferPlanningFile(server, cluster, factoryId, productLineId,
            productId, fileId, directoryId, PlanningFileOperation.Copy);
        return result;
    }

    /// <summary>
    /// Creates a directory at the given level. A missing path becomes an empty string.
    /// </summary>
    [HttpPost]
    [RequiresPlanningWriteRight(Users.UserPlanningRights.PRODUCTLINE)]
    [Route("{server}/{cluster}/{factoryId}/{productLineId}/{productId}/directories")]
    public async Task<IActionResult> UploadDirectory(
        string server, string cluster, string factoryId, string productLineId, string productId,
        [FromBody] DirectoryModel directoryModel, [FromQuery] string path)
    {
        var connectionCredentials = GetConnectionCredentials(server, cluster);
        var filePath = path ?? string.Empty;
        // Lists the entries at the same level through GetFiles, so only siblings are compared.
        var files = await GetFiles(connectionCredentials, factoryId, productLineId, productId, filePath).ToListAsync();
        // The name comparison is case-insensitive and only considers directories. "Reports" blocks
        // "reports", while a plain file named "reports" does not.
        var nameExists = files.Any(file => file.Name.ToLowerInvariant() == directoryModel.Name.ToLowerInvariant() && file.IsDirectory);
        if (nameExists)
        {
            return BadRequest("The directory could not be created.");
        }

        await _fileService.UploadDirectory(connectionCredentials, factoryId, productLineId, productId,
            directoryModel.Name, filePath);

        return Ok();
    }

    /// <summary>
    /// Passes the file id and path through to the file service and returns 204 after the awaited
    /// call.
    /// </summary>
    [HttpDelete]
    [RequiresPlanningWriteRight(Users.UserPlanningRights.PRODUCTLINE)]
    [Route("{server}/{cluster}/{factoryId}/{productLineId}/{productId}/files")]
    public async Task<IActionResult> DeleteFile(
        string server,
        string cluster,
        string factoryId,
        string productLineId,
        string productId,
        [FromQuery] string fileId,
        [FromQuery] string path)
    {
        var connectionCredentials = GetConnectionCredentials(server, cluster);
        await _fileService.DeleteFile(connectionCredentials, factoryId, productLineId, productId, fileId, path);

        return NoContent();
    }

    [HttpDelete]
    [RequiresPlanningWriteRight(Users.UserPlanningRights.PRODUCTLINE)]
    [Route("{server}/{cluster}/{factoryId}/{productLineId}/{productId}/directories")]
    public async Task<IActionResult> DeleteDirectory(
        string server,
        string cluster,
        string factoryId,
        string productLineId,
        string productId,
        [FromQuery]
        string fileId,
        [FromQuery]
        string fileName,
        [FromQuery]
        string path)
    {
        var connectionCredentials = GetConnectionCredentials(server, cluster);
        // Two calls in this order. The first passes no file id and the directory's own path, and
        // the second passes the directory's id at its parent path. For path "/docs/" and fileName
        // "old", the first call targets "/docs/old/" and the second targets "/docs/".
        await _fileService.DeleteFile(connectionCredentials, factoryId, productLineId, productId, null,
            $"{path}{fileName}/");
        await _fileService.DeleteFile(connectionCredentials, factoryId, productLineId, productId, fileId, path);

        return NoContent();
    }

    /// <summary>
    /// Moves or copies a file or a whole directory to a target directory, or to the root when
    /// directoryId is empty. Rights, target and source are all checked before anything is written.
    /// </summary>
    private async Task<IActionResult> TransferPlanningFile(string server, string cluster, string factoryId,
        string productLineId, string productId, string fileId, string directoryId, PlanningFileOperation operation)
    {
        var connectionCredentials = GetConnectionCredentials(server, cluster);
        var context = new PlanningContext { Factory = factoryId, ProductLine = productLineId, Product = productId };
        // Returns 403 when the user lacks write rights to this product, before any file is read.
        var userHasRight = await _userService.HasWriteRightsToPlanningObject(connectionCredentials, context);
        if (!userHasRight)
        {
            return Forbid();
        }

        // A null or empty directoryId means the destination is the root path "/".
        var isRootDirectory = string.IsNullOrEmpty(directoryId);
        // The target is fetched even for the root case, but its value is used only when a real
        // directory id was given.
        var targetDirectory = await _fileService
            .GetFile(connectionCredentials, factoryId, productLineId, productId, directoryId)
            .ToData();
        if (!isRootDirectory)
        {
            // A non-root target must exist and be a directory. Otherwise the request gets 400.
            if (targetDirectory is not { IsDirectory: true })
            {
                return BadRequest("Target directory does not exist.");
            }
        }

        var planningItem = await _fileService.GetFile(connectionCredentials, factoryId, productLineId, productId, fileId)
            .ToData();
        // The item being transferred must exist. Otherwise the request gets 400.
        if (planningItem is null)
        {
            return BadRequest("Selected directory/file does not exist.");
        }

        // Builds the destination path. For a target with Filepath "/docs/" and FileName "reports",
        // the result is "/docs/reports/".
        var targetDirectoryPath = isRootDirectory ? "/" : $"{targetDirectory.Filepath}{targetDirectory.FileName}/";
        // Directories need extra work: a name clash check at the destination, then relocation of
        // every entry below them. Plain files skip straight to the final step.
        if (planningItem.IsDirectory)
        {
            var allFiles = await _fileService
                .GetFileList(connectionCredentials, factoryId, productLineId, productId, targetDirectoryPath)
                .ToData();
            // Only directories sitting exactly at the destination path are compared,
            // case-insensitively, so an existing "X" blocks a directory named "x".
            var filesMatchingProvidedPath = allFiles.Where(@file => @file.Filepath == targetDirectoryPath && @file.IsDirectory);
            var nameExists = filesMatchingProvidedPath.Any(directory =>
                directory.FileName.ToLowerInvariant() == planningItem.FileName.ToLowerInvariant());
            if (nameExists)
            {
                return BadRequest($"Directory with name '{planningItem.FileName}' already exists on destination level.");
            }

            // The source directory's own path, used both to list its contents and as the prefix
            // cut from each child's Filepath.
            var parentDirectoryPath = $"{planningItem.Filepath}{planningItem.FileName}/";
            var allItems =
                await _fileService.GetFileList(connectionCredentials, factoryId, productLineId, productId,
                        parentDirectoryPath)
                    .ToData();
            foreach (var item in allItems)
            {
                // Replaces the source prefix with the destination. Moving "/old/x/" into "/docs/"
                // turns a child Filepath of "/old/x/sub/" into "/docs/x/sub/". The range slice
                // throws if a listed Filepath is shorter than the prefix.
                var newPath =
                    $"{targetDirectoryPath}{planningItem.FileName}/{item.Filepath[parentDirectoryPath.Length..]}";
                switch (operation)
                {
                    case PlanningFileOperation.Move:
                        // Move passes the existing FileID and name with the new path.
                        await _fileService.UploadFile(connectionCredentials, factoryId, productLineId, productId,
                            item.FileID, item.FileName, newPath);
                        break;
                    case PlanningFileOperation.Copy:
                        // Copy fetches each child's record by id and uploads that record with the
                        // new path.
                        var fileContent = await _fileService
                            .GetFile(connectionCredentials, factoryId, productLineId, productId, item.FileID).ToData();
                        await _fileService.UploadFile(connectionCredentials, factoryId, productLineId, productId,
                            fileContent, newPath);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(operation), operation, null);
                }
            }
        }

        // The item itself is handled last, after its contents. Move passes its id and name with
        // the destination path, while Copy passes the fetched item record. Any other operation
        // value throws.
        switch (operation)
        {
            case PlanningFileOperation.Move:
                await _fileService.UploadFile(connectionCredentials, factoryId, productLineId, productId, fileId,
                    planningItem.FileName, targetDirectoryPath);
                break;
            case PlanningFileOperation.Copy:
                await _fileService.UploadFile(connectionCredentials, factoryId, productLineId, productId, planningItem,
                    targetDirectoryPath);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(operation), operation, null);
        }

        return Ok();
    }
}
