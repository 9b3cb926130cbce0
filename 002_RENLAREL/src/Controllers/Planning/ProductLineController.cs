/*
 * Exposes HTTP endpoints for reading and changing a planning product line: its product list,
 * definition, user comment, data, layout, and import/export files, plus copying, moving and
 * deleting products. Each action turns the server and cluster route segments into connection
 * credentials with GetConnectionCredentials, hands them to an injected service, and wraps the
 * service result with RenlarelResponse. Most actions check rights through attributes on the
 * action. CopyProducts and MoveProduct take their product lines from the request body, so they
 * check rights in code through the user service. ExportProductLine asks the import/export service
 * whether export is allowed.
 */
#nullable enable

using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using RENLAREL.Attributes.Authorize;
using RENLAREL.Extensions;
using RENLAREL.Helpers;
using RENLAREL.Models.Controllers;
using RENLAREL.Models.ImportExport;
using RENLAREL.Models.Planning;
using RENLAREL.Models.Planning.ProductLine;
using RENLAREL.Models.Users;
using RENLAREL.Services;
using RENLAREL.Services.Planning;

namespace RENLAREL.Controllers.Planning
{
    /// <summary>
    /// Holds only the injected services and keeps no per-request state in fields.
    /// </summary>
    public class ProductLineController : RENLARELController
    {
        #region FIELDS

        /// <summary>
        /// Used only by GetNextProductID, which calls a stored procedure by name instead of going
        /// through a typed service.
        /// </summary>
        private readonly IClusterConnector _clusterConnector;
        private readonly IImportExportService _importExportService;
        /// <summary>
        /// Serves product line definitions, product line data and layouts.
        /// </summary>
        private readonly RENLAREL.Services.Planning.IProductLineService _productLineService;
        /// <summary>
        /// Serves product lists, saves, copies, moves and deletes of products.
        /// </summary>
        private readonly RENLAREL.Services.Planning.PDT.IProductService _productService;
        private readonly IUserService _userService;

        #endregion // FIELDS

        #region CONSTRUCTORS

        public ProductLineController(IResponseService responseService,
            IClusterConnector clusterConnector,
            IImportExportService importExportService,
            RENLAREL.Services.Planning.PDT.IProductService productService,
            RENLAREL.Services.Planning.IProductLineService productLineService,
            IUserService userService) : base(responseService)
        {
            _clusterConnector = clusterConnector;
            _importExportService = importExportService;
            _productService = productService;
            _productLineService = productLineService;
            _userService = userService;
        }
        #endregion // CONSTRUCTORS

        #region PRODUCTS

        /// <summary>
        /// Returns the product list inside the response envelope, so the caller also sees the
        /// service status.
        /// </summary>
        [HttpGet]
        [RequiresPlanningReadRight(UserPlanningRights.PRODUCTLINE)]
        [Route("{server}/{cluster}/{factoryId}/{productLineId}")]
        public async Task<ActionResult<RenlarelHttpResponse<IReadOnlyCollection<Product>>>> GetProducts(string server, string cluster, string factoryId, string productLineId)
        {
            var credentials = GetConnectionCredentials(server, cluster);

            var response = await _productService.GetProducts(credentials, new PlanningContext() { Factory = factoryId, ProductLine = productLineId });
            return RenlarelResponse(response);
        }

        /// <summary>
        /// ToData unwraps the service result to its payload, so the grid receives the bare product
        /// collection without the envelope.
        /// </summary>
        [HttpGet]
        [RequiresPlanningReadRight(UserPlanningRights.PRODUCTLINE)]
        [Route("{server}/{cluster}/{factoryId}/{productLineId}/products/grid")]
        public async Task<ActionResult<IReadOnlyCollection<Product>>> GetProductsGridData(string server, string cluster, string factoryId, string productLineId)
        {
            var credentials = GetConnectionCredentials(server, cluster);

            var response = await _productService.GetProducts(credentials, new PlanningContext() { Factory = factoryId, ProductLine = productLineId })
                .ToData();

            return Ok(response);
        }

        /// <summary>
        /// models arrives as a JSON string from request binding, not as a typed body, and is
        /// deserialized here into products.
        /// </summary>
        [HttpPatch]
        [RequiresPlanningWriteRight(UserPlanningRights.PRODUCTLINE)]
        [Route("{server}/{cluster}/{factoryId}/{productLineId}/products/grid")]
        public async Task<ActionResult<List<Product>>> UpdateProductsGridData(string server, string cluster, string factoryId, string productLineId, string models)
        {
            if (models == null)
            {
                return BadRequest();
            }
            var deserializedProducts = JsonConvert.DeserializeObject<IEnumerable<Product>>(models);
            var connection = GetConnectionCredentials(server, cluster);
            // Products are saved one at a time in list order. If a save fails, the loop stops, and
            // the products saved before it stay saved.
            foreach (var item in deserializedProducts)
            {
                var result = await _productService.PostProduct(connection, factoryId, productLineId, item);

                if (!HttpStatusCodeHelper.IsSuccessStatusCode(result.StatusCode))
                {
                    // RenlarelResponse returns an ActionResult<T>. Its Result property yields the
                    // inner ActionResult, which fits this method's different return type.
                    return RenlarelResponse(result).Result;
                }
            }
            // Echoes the deserialized input back, not products read again from the server.
            return Ok(deserializedProducts);
        }
        #endregion // PRODUCTS

        #region PLANNINGOBJECT

        [HttpGet]
        [RequiresPlanningReadRight(UserPlanningRights.PRODUCTLINE)]
        [Route("{server}/{cluster}/{factoryId}/{productLineId}/definition")]
        public async Task<ActionResult<RenlarelHttpResponse<ProductLine>>> GetProductLineDefinition(string server, string cluster, string factoryId, string productLineId)
        {
            var credentials = GetConnectionCredentials(server, cluster);

            // The service result is passed through unchanged, so a failed lookup keeps its status
            // in the response.
            var productLine = await _productLineService.GetProductLine(credentials, factoryId, productLineId);
            return RenlarelResponse(productLine);
        }

        [HttpPost]
        [RequiresPlanningWriteRight(UserPlanningRights.PRODUCTLINE)]
        [Route("{server}/{cluster}/{factoryId}/{productLineId}/definition")]
        public async Task<ActionResult<RenlarelHttpResponse<ProductLine>>> PostProductLineDefinition(string server, string cluster, string factoryId, string productLineId, [FromBody] ProductLine productLine)
        {
            var credentials = GetConnectionCredentials(server, cluster);

            // The product line to save comes from the body. productLineId from the route is not
            // passed to the service.
            var response = await _productLineService.PostProductLine(credentials, factoryId, productLine);
            // The posted productLine is returned as the response data.
            return RenlarelResponse(response, productLine);
        }

        [HttpPost]
        [RequiresPlanningWriteRight(UserPlanningRights.PRODUCTLINE)]
        [Route("{server}/{cluster}/{factoryId}/{productLineId}/definition/comment-user")]
        public async Task<ActionResult<RenlarelHttpResponse<string>>> PostProductLineCommentUser(string server, string cluster, string factoryId, string productLineId, [FromBody] CommentUserModel commentUserModel)
        {
            // Only CommentUser is taken from the body. The other fields of the definition come
            // from the current server copy.
            var newComment = commentUserModel.CommentUser;
            var connection = GetConnectionCredentials(server, cluster);
            // Read-modify-write: load the stored definition, replace only its comment, then post
            // the whole definition back.
            var productLine = await _productLineService.GetProductLine(connection, factoryId, productLineId)
                .ToData();

            productLine.CommentUser = newComment;

            var response = await _productLineService.PostProductLine(connection, factoryId, productLine);
            // Returns the new comment text as the data, not the saved definition.
            return RenlarelResponse(response, newComment);
        }

        [HttpGet]
        [RequiresPlanningReadRight(UserPlanningRights.PRODUCTLINE)]
        [Route("{server}/{cluster}/{factoryId}/{productLineId}/products/next-id")]
        public async Task<string> GetNextProductID(string server, string cluster, string factoryId, string productLineId)
        {
            var credentials = GetConnectionCredentials(server, cluster);

            // Calls the stored procedure with an anonymous object whose property names become its
            // parameters, and unwraps the resulting rows.
            var response = await _clusterConnector.GetDyn(credentials, "sx_pf_GET_Info_NextFreeProductID", new { factoryID = factoryId, productLineID = productLineId })
                .ToData();

            var nextFreeProductRow = response.FirstOrDefault();
            // Only the first row counts. The value is returned only if the NextFreeProductID
            // column exists and holds a string, so a numeric value falls through as well.
            if (nextFreeProductRow is not null && nextFreeProductRow.TryGetValue("NextFreeProductID", out dynamic? nextProductId) && nextProductId is string nextProductIdString)
            {
                return nextProductIdString;
            }
            // Fallback for an empty result, a missing column, or a non-string value. For example,
            // a procedure that returns no rows makes the next ID "1".
            return "1";
        }

        [HttpGet]
        [RequiresPlanningReadRight(UserPlanningRights.PRODUCTLINE)]
        [Route("{server}/{cluster}/{factoryId}/{productLineId}/data")]
        public async Task<ActionResult<RenlarelHttpResponse<ProductLineData>>> GetProductLineData(string server, string cluster, string factoryId, string productLineId)
        {
            var credentials = GetConnectionCredentials(server, cluster);
            // The service returns a status and the data separately, and both are combined into one
            // envelope.
            var (response, productLineData) = await _productLineService.GetProductLineData(credentials, factoryId, productLineId);
            return RenlarelResponse(response, productLineData);
        }
        #endregion // PLANNINGOBJECT

        #region COPY/MOVE OBJECTS

        /// <summary>
        /// Has no rights attribute because the source and target product lines are per item in the
        /// body, so the checks below run for each item.
        /// </summary>
        [HttpPost]
        [Route("{server}/{cluster}/products")]
        public async Task<ActionResult<RenlarelHttpResponse>> CopyProducts(string server,
            string cluster,
            [FromBody] CopyProductModel[] copyProducts)
        {
            // A null body throws before any rights check or service call.
            ArgumentNullException.ThrowIfNull(copyProducts, nameof(copyProducts));

            var connectionCredentials = GetConnectionCredentials(server, cluster);

            // Every item is checked before anything is copied. One item without rights forbids the
            // whole batch. An empty array skips the loop and goes straight to the service.
            foreach (var copyProductModel in copyProducts)
            {
                var hasWritePermissionToTargetProductLine = await _userService
                    .HasWriteRightsToPlanningObject(connectionCredentials,
                    new PlanningContext { Factory = copyProductModel.TargetFactoryID, ProductLine = copyProductModel.TargetProductLineID });

                // Copying needs only read rights on the source, while the target needs write
                // rights.
                var hasReadPermissionToSource = await _userService
                    .HasReadRightsToPlanningObject(connectionCredentials,
                    new PlanningContext { Factory = copyProductModel.SourceFactoryID, ProductLine = copyProductModel.SourceProductLineID });

                if (!hasWritePermissionToTargetProductLine || !hasReadPermissionToSource)
                {
                    return Forbid();
                }
            }

            // The whole array goes to the service in one call after all checks have passed.
            var response = await _productService.CopyProducts(connectionCredentials, copyProducts);

            return RenlarelResponse(response);
        }

        [HttpPut]
        [Route("{server}/{cluster}/products")]
        public async Task<ActionResult<RenlarelHttpResponse<MoveProductModel>>> MoveProduct(string server,
            string cluster,
            [FromBody] MoveProductModel moveProductModel)
        {
            var connectionCredentials = GetConnectionCredentials(server, cluster);

            var hasWritePermissionToTargetProductLine = await _userService
                .HasWriteRightsToPlanningObject(connectionCredentials,
                new PlanningContext { Factory = moveProductModel.TargetFactoryID, ProductLine = moveProductModel.TargetProductLineID });

            // Unlike copy, a move requires write rights on the source as well as on the target.
            var hasWritePermissionToSource = await _userService
                .HasWriteRightsToPlanningObject(connectionCredentials,
                new PlanningContext { Factory = moveProductModel.SourceFactoryID, ProductLine = moveProductModel.SourceProductLineID });

            if (!hasWritePermissionToTargetProductLine || !hasWritePermissionToSource)
            {
                return Forbid();
            }

            var response = await _productService.MoveProduct(connectionCredentials, moveProductModel);
            // Returns the request model as the data alongside the service status.
            return RenlarelResponse(response, moveProductModel);
        }

        [HttpPatch]
        [RequiresPlanningWriteRight(UserPlanningRights.PRODUCTLINE)]
        [Route("{server}/{cluster}/{factoryId}/{productLineId}/products")]
        public async Task<ActionResult<RenlarelHttpResponse>> DeleteProducts(string server,
            string cluster,
            string factoryId,
            string productLineId,
            [FromBody] Product[] products)
        {
            var credentials = GetConnectionCredentials(server, cluster);

            // factoryId and productLineId serve only the route and the rights attribute. The
            // service receives just the products array.
            var response = await _productService.DeleteProducts(credentials, products);

            return RenlarelResponse(response);
        }

        [HttpPost]
        [RequiresPlanningReadRight(UserPlanningRights.PRODUCTLINE)]
        [Route("{server}/{cluster}/{factoryId}/{productLineId}/load-layout")]
        public async Task<ActionResult<RenlarelHttpResponse>> LoadProductLineLayout(string server, string cluster, string factoryId, string productLineId, [FromBody] PlanningTreeViewNode sourceProductLine)
        {
            var credentials = GetConnectionCredentials(server, cluster);

            // The body node names the source product line, and the route identifies the product
            // line it is loaded into.
            var response = await _productLineService.LoadProductLineLayout(credentials, factoryId, productLineId, sourceProductLine);

            return RenlarelResponse(response);
        }

        [HttpPost]
        [RequiresPlanningWriteRight(UserPlanningRights.PRODUCTLINE)]
        [Route("{server}/{cluster}/{factoryId}/{productLineId}/send-layout")]
        public async Task<ActionResult<RenlarelHttpResponse>> SendProductLineLayout(string server, string cluster, string factoryId, string productLineId, [FromBody] IEnumerable<PlanningTreeViewNode> targetProductLines)
        {
            // Here the route product line is the source, and the body lists the target product
            // lines that receive its layout.
            var credentials = GetConnectionCredentials(server, cluster);

            var response = await _productLineService.SendProductLineLayout(credentials, factoryId, productLineId, targetProductLines);

            return RenlarelResponse(response);
        }

        #endregion // COPY/MOVE OBJECTS

        #region EXPORT/IMPORT

        /// <summary>
        /// Has no rights attribute. Access depends only on the availability check below.
        /// </summary>
        [HttpGet]
        [Route("{server}/{cluster}/{factoryId}/{productLineId}/Export/{outputForSqlServer}")]
        public async Task<IActionResult> ExportProductLine(string server, string cluster, string factoryId, string productLineId, ExportObjectFileTypes outputForSqlServer)
        {
            var connectionCredentials = GetConnectionCredentials(server, cluster);

            // When export is not available for this product line, the request ends with 403 before
            // any export work is done.
            var isExportAvailable = await _importExportService.IsExportAvailable(connectionCredentials, factoryId, productLineId);
            if (!isExportAvailable)
            {
                return Forbid();
            }

            // outputForSqlServer is bound from the route segment as an ExportObjectFileTypes value
            // and is passed on to choose the output format.
            var result = await _importExportService.ExportProductLine(connectionCredentials, factoryId, productLineId, outputForSqlServer);
            // Sends the bytes with the service's content type and no download file name.
            return File(result.FileContents, result.ContentType);
        }

        [HttpPost]
        [RequestSizeLimit(104857600)] // 100 MB
        [RequiresDatabaseAdministratorRight]
        [Route("{server}/{cluster}/{factoryId}/{productLineId}/Import")]
        public async Task<ActionResult<RenlarelHttpResponse>> ImportProductLine(string server, string cluster, string factoryId, string productLineId, [FromForm] IFormFile planningObjectFile)
        {
            var credentials = GetConnectionCredentials(server, cluster);

            // The uploaded file is passed unread to the service, which does the parsing and
            // importing.
            var response = await _importExportService.ImportProductLine(credentials, factoryId, productLineId, planningObjectFile);

            return RenlarelResponse(response);
        }
        #endregion // EXPORT/IMPORT
    }
}
