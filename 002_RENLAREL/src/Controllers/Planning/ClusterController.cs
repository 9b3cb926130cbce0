/*
 * Exposes HTTP endpoints for one server and cluster pair taken from the route. Every action first
 * turns those two segments into ConnectionCredentials through the inherited
 * GetConnectionCredentials and hands them to an injected service. Factory reads and writes go
 * through the factory service, logo files through the file service, the HTML page and table
 * queries through the cluster connector, and column names through the SQL service. Rights
 * attributes gate most actions, and several actions also ask the user service for write rights on
 * a specific factory or product line before writing. Service results are mostly turned into HTTP
 * responses by the inherited RenlarelResponse helper.
 */
using Microsoft.AspNetCore.Mvc;

using RENLAREL.Attributes.Authorize;
using RENLAREL.Extensions;
using RENLAREL.Helpers;
using RENLAREL.Models;
using RENLAREL.Models.Controllers;
using RENLAREL.Models.Planning;
using RENLAREL.Models.Planning.ProductLine;
using RENLAREL.Models.Users;
using RENLAREL.Services;
using RENLAREL.Services.Planning;

namespace RENLAREL.Controllers.Planning
{
    public class ClusterController : RENLARELController
    {
        /// <summary>
        /// Sent as both the page name and the category name when the HTML page is saved, so one
        /// constant identifies the page.
        /// </summary>
        private const string ClusterHTMLPageName = "Cluster_HTMLEditorPage";
        private const int MaxLogoSizeInMegaBytes = 5;
        /// <summary>
        /// Works out to 5 * 1024 * 1024 = 5,242,880 bytes. The byte value goes to the validator and
        /// the megabyte value only appears in error text, so changing MaxLogoSizeInMegaBytes keeps
        /// the two in step.
        /// </summary>
        private const int MaxLogoSizeInBytes = MaxLogoSizeInMegaBytes * 1024 * 1024;

        private readonly IClusterConnector _clusterConnector;
        private readonly IFileService _fileService;
        private readonly IFileValidatorService _fileValidatorService;
        private readonly IFactoryService _factoryService;
        private readonly IMsSqlService _msSqlService;
        private readonly IUserService _userService;

        /// <summary>
        /// Written with leading dots. Shared by both logo uploads and joined into their error text,
        /// giving "[ .png, .jpg, .jpeg, .gif ]".
        /// </summary>
        private readonly string[] AllowedLogoExtensions = [".png", ".jpg", ".jpeg", ".gif"];

        /// <summary>
        /// Dependencies are injected and kept for the life of the controller; only responseService
        /// goes to the base class, which the RenlarelResponse calls below rely on.
        /// </summary>
        public ClusterController(
            IResponseService responseService,
            IClusterConnector clusterConnector,
            IFileService fileService,
            IFileValidatorService fileValidatorService,
            IFactoryService factoryService,
            IMsSqlService msSqlService,
            IUserService userService
        )
            : base(responseService)
        {
            _clusterConnector = clusterConnector;
            _fileService = fileService;
            _fileValidatorService = fileValidatorService;
            _factoryService = factoryService;
            _msSqlService = msSqlService;
            _userService = userService;
        }

        /// <summary>
        /// Checks the read right at FACTORY level, while the list endpoints below check at CLUSTER
        /// level. The stored-procedure result is passed unchanged to RenlarelResponse.
        /// </summary>
        [HttpGet]
        [RequiresPlanningReadRight(UserPlanningRights.FACTORY)]
        [Route("{server}/{cluster}/factories/{factoryId}")]
        public async Task<ActionResult<RenlarelHttpResponse<Factory>>> GetFactory(string server, string cluster, string factoryId)
        {
            ConnectionCredentials connection = GetConnectionCredentials(server, cluster);

            GetStoredProcedureResult<Factory> procedureResult = await _factoryService.GetFactory(connection, factoryId);

            return RenlarelResponse(procedureResult);
        }

        [HttpGet]
        [RequiresPlanningReadRight(UserPlanningRights.CLUSTER)]
        [Route("{server}/{cluster}/factories")]
        public async Task<ActionResult<RenlarelHttpResponse<IReadOnlyCollection<Factory>>>> GetFactories(string server, string cluster)
        {
            ConnectionCredentials connection = GetConnectionCredentials(server, cluster);

            GetStoredProcedureResult<IReadOnlyCollection<Factory>> procedureResult = await _factoryService.GetFactories(connection);

            return RenlarelResponse(procedureResult);
        }

        /// <summary>
        /// Makes the same GetFactories call as the action above and returns the same data under a
        /// different route.
        /// </summary>
        [HttpGet]
        [RequiresPlanningReadRight(UserPlanningRights.CLUSTER)]
        [Route("{server}/{cluster}/factories/grid")]
        public async Task<ActionResult<RenlarelHttpResponse<IReadOnlyCollection<Factory>>>> GetFactoriesGridData(string server, string cluster)
        {
            ConnectionCredentials connection = GetConnectionCredentials(server, cluster);

            GetStoredProcedureResult<IReadOnlyCollection<Factory>> factoryGridResult = await _factoryService.GetFactories(connection);

            return RenlarelResponse(factoryGridResult);
        }

        /// <summary>
        /// Sends each factory in array order through PostFactory and stops at the first result
        /// whose status code is not a success. No rollback is attempted here, so factories ahead of
        /// the failing one have already been sent. On full success the input array is echoed back
        /// with 200, and an empty array writes nothing and returns an empty list.
        /// </summary>
        [HttpPatch]
        [RequiresPlanningWriteRight(UserPlanningRights.CLUSTER)]
        [Route("{server}/{cluster}/factories/grid")]
        public async Task<ActionResult<ICollection<ProductLine>>> UpdateFactoriesGridData(string server, string cluster, Factory[] models)
        {
            // A missing body leaves models null, so this returns 400 before any connection is
            // resolved.
            if (models == null)
            {
                return BadRequest();
            }

            ConnectionCredentials connection = GetConnectionCredentials(server, cluster);

            foreach (Factory factory in models)
            {
                ExecuteSqlCommandResult result = await _factoryService.PostFactory(connection, factory);

                if (!HttpStatusCodeHelper.IsSuccessStatusCode(result.StatusCode))
                {
                    // RenlarelResponse is not declared for this action's return type, so its
                    // Result property is returned to pass the failure response through.
                    return RenlarelResponse(result).Result;
                }
            }

            return Ok(models);
        }

        /// <summary>
        /// Lives under "editable" rather than "factories" and takes its list from
        /// GetEditableFactories instead of GetFactories.
        /// </summary>
        [HttpGet]
        [RequiresPlanningReadRight(UserPlanningRights.CLUSTER)]
        [Route("{server}/{cluster}/editable")]
        public async Task<ActionResult<RenlarelHttpResponse<IReadOnlyCollection<Factory>>>> GetEditableFactories(string server, string cluster)
        {
            ConnectionCredentials connection = GetConnectionCredentials(server, cluster);

            GetStoredProcedureResult<IReadOnlyCollection<Factory>> factoryGridResult = await _factoryService.GetEditableFactories(connection);

            return RenlarelResponse(factoryGridResult);
        }

        /// <summary>
        /// Stores the posted HTML through sx_pf_POST_HTMLPage, with empty profile, cost center and
        /// resource values, under ClusterHTMLPageName. The procedure's outcome is not inspected:
        /// once ExecuteAsync completes without throwing, a fixed JSON message is returned.
        /// </summary>
        [HttpPost]
        [RequiresDatabaseAdministratorRight]
        [Route("{server}/{cluster}")]
        public async Task<ActionResult> SaveClusterHtml(string server, string cluster, [FromBody] HtmlPageModel htmlPage)
        {
            // Validates the bound HtmlPageModel before the connection is resolved, so an invalid
            // body returns 400 with the ModelState errors and nothing is written.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            ConnectionCredentials connection = GetConnectionCredentials(server, cluster);

            await _clusterConnector.ExecuteAsync(
                connection, "sx_pf_POST_HTMLPage",
                new
                {
                    MA_ProfileName = "",
                    MA_CostCenter = "",
                    Resource = "",
                    MG_Name = ClusterHTMLPageName,
                    MG_CategoryName = ClusterHTMLPageName,
                    HTMLContents = htmlPage.content
                }
                );

            return new JsonResult("HTML page has been saved");
        }

        /// <summary>
        /// Reads the file named "Cluster_Logo" with empty resource, category and profile, the same
        /// keys the upload and delete actions use. It needs only the database access right, while
        /// changing the logo needs the administrator right. A null from the file service becomes
        /// 204 instead of an error.
        /// </summary>
        [HttpGet]
        [RequiresDatabaseAccessRight]
        [Route("{server}/{cluster}/logo")]
        public async Task<ActionResult> GetClusterLogo(string server, string cluster)
        {
            ConnectionCredentials connection = GetConnectionCredentials(server, cluster);

            FileContentResult result = await _fileService.GetFileContent(
                                                                connection,
                                                                resource: "",
                                                                categoryName: "",
                                                                profileName: "",
                                                                fileName: "Cluster_Logo"
                                                          );

            if (result == null)
            {
                return NoContent();
            }

            return result;
        }

        /// <summary>
        /// A ModelState error and a failed file check both return the same 400 response, which
        /// lists the size and extension limits but not which check failed.
        /// </summary>
        [HttpPost]
        [RequiresDatabaseAdministratorRight]
        [Route("{server}/{cluster}/logo")]
        public async Task<ActionResult<RenlarelHttpResponse>> PostClusterLogoAsync(string server, string cluster, [FromForm] UploadFileModel uploadLogoModel)
        {
            bool isValid = _fileValidatorService.ValidateFile(uploadLogoModel.File, AllowedLogoExtensions, maxFileSizeInBytes: MaxLogoSizeInBytes);

            if (!ModelState.IsValid || !isValid)
            {
                // With the current constants the text reads "Max File Size: 5MB" and "Allowed
                // Extensions: [ .png, .jpg, .jpeg, .gif ]", with embedded line breaks between the
                // parts.
                string errorMessage = $"There was an error while uploading the logo. \n\n " +
                                      $"Logo requirements: \n\n " +
                                      $"Max File Size: {MaxLogoSizeInMegaBytes}MB, \n " +
                                      $"Allowed Extensions: [ {string.Join(", ", AllowedLogoExtensions)} ]";

                return BadRequest(errorMessage);
            }

            ConnectionCredentials connection = GetConnectionCredentials(server, cluster);

            // Both the file name and the object kind are "Cluster_Logo", the name GetClusterLogo
            // and DeleteClusterLogo use to find the same stored file.
            ExecuteSqlCommandResult procedureResult = await _fileService.UploadFile(
                connection,
                resource: "",
                categoryName: "",
                profileName: "",
                uploadLogoModel,
                comment: "",
                fileName: "Cluster_Logo",
                objectKind: "Cluster_Logo"
            );

            return RenlarelResponse(procedureResult);
        }

        /// <summary>
        /// The result of DeleteFile is discarded, so the response is 204 whenever the call
        /// completes without throwing.
        /// </summary>
        [HttpDelete]
        [RequiresDatabaseAdministratorRight]
        [Route("{server}/{cluster}/logo")]
        public async Task<IActionResult> DeleteClusterLogo(string server, string cluster)
        {
            ConnectionCredentials connection = GetConnectionCredentials(server, cluster);

            await _fileService.DeleteFile(connection, resource: "", categoryName: "", profileName: "", fileName: "Cluster_Logo", comment: "");

            return NoContent();
        }

        /// <summary>
        /// Uses the same checks, limits and message layout as PostClusterLogoAsync but stores the
        /// file as "Cluster_Tile_Logo", so it never replaces the main logo.
        /// </summary>
        [HttpPost]
        [RequiresDatabaseAdministratorRight]
        [Route("{server}/{cluster}/cluster-tile-logo")]
        public async Task<ActionResult<RenlarelHttpResponse>> PostClusterTileLogoAsync(string server, string cluster, [FromForm] UploadFileModel uploadLogoModel)
        {
            bool isValid = _fileValidatorService.ValidateFile(uploadLogoModel.File, AllowedLogoExtensions, maxFileSizeInBytes: MaxLogoSizeInBytes);

            if (!ModelState.IsValid || !isValid)
            {
                string errorMessage = $"There was an error while uploading the tile logo. \n\n " +
                                      $"Logo requirements: \n\n " +
                                      $"Max File Size: {MaxLogoSizeInMegaBytes}MB, \n " +
                                      $"Allowed Extensions: [ {string.Join(", ", AllowedLogoExtensions)} ]";

                return BadRequest(errorMessage);
            }

            ConnectionCredentials connection = GetConnectionCredentials(server, cluster);

            ExecuteSqlCommandResult procedureResult = await _fileService.UploadFile(
                connection,
                resource: "",
                categoryName: "",
                profileName: "",
                uploadLogoModel,
                comment: "",
                fileName: "Cluster_Tile_Logo",
                objectKind: "Cluster_Tile_Logo"
            );

            return RenlarelResponse(procedureResult);
        }

        /// <summary>
        /// Removes only the "Cluster_Tile_Logo" file. As with the main logo, the delete result is
        /// discarded and 204 is returned.
        /// </summary>
        [HttpDelete]
        [RequiresDatabaseAdministratorRight]
        [Route("{server}/{cluster}/cluster-tile-logo")]
        public async Task<IActionResult> DeleteClusterTileLogo(string server, string cluster)
        {
            ConnectionCredentials connection = GetConnectionCredentials(server, cluster);

            await _fileService.DeleteFile(connection, resource: "", categoryName: "", profileName: "", fileName: "Cluster_Tile_Logo", comment: "");

            return NoContent();
        }

        /// <summary>
        /// Returns a bare string rather than a RenlarelHttpResponse. The value comes from the
        /// NextFreeFactoryID column of the first row returned by sx_pf_GET_Info_NextFreeFactoryID.
        /// </summary>
        [HttpGet]
        [RequiresPlanningReadRight(UserPlanningRights.CLUSTER)]
        [Route("{server}/{cluster}/factories/next-id")]
        public async Task<string> GetNextFactoryID(string server, string cluster)
        {
            ConnectionCredentials connection = GetConnectionCredentials(server, cluster);

            IReadOnlyCollection<IDictionary<string, object>> result = await _clusterConnector
                .GetDyn(connection, "sx_pf_GET_Info_NextFreeFactoryID", new { })
                .ToData();

            // An empty result set gives null here, which leads to the fallback below.
            IDictionary<string, object> dynObject = result.FirstOrDefault();

            // The value is used only if it is a string. A missing column, a null, or a value of
            // another type such as a number all fall through to "1".
            if (dynObject != null && dynObject.TryGetValue("NextFreeFactoryID", out object id) && id is string nextId)
            {
                return nextId;
            }

            return "1";
        }

        /// <summary>
        /// Passes the AddFactoryModel body to the factory service as is; the only gate is the
        /// CLUSTER write right.
        /// </summary>
        [HttpPost]
        [RequiresPlanningWriteRight(UserPlanningRights.CLUSTER)]
        [Route("{server}/{cluster}/factories")]
        public async Task<ActionResult<RenlarelHttpResponse>> CreateFactory(string server, string cluster, [FromBody] AddFactoryModel createFactoryModel)
        {
            ConnectionCredentials connection = GetConnectionCredentials(server, cluster);

            ExecuteSqlCommandResult procedureResult = await _factoryService.CreateFactory(connection, createFactoryModel);

            return RenlarelResponse(procedureResult);
        }

        /// <summary>
        /// Carries no rights attribute. Authorization here is the per-factory write check on
        /// factory.FactoryID, which runs before anything is written.
        /// </summary>
        [HttpPost]
        [Route("{server}/{cluster}/factories/update")]
        public async Task<ActionResult<RenlarelHttpResponse<Factory>>> UpdateFactory(string server, string cluster, [FromBody] Factory factory)
        {
            // A null body throws ArgumentNullException instead of returning 400. The check has to
            // come before factory.FactoryID is read below.
            ArgumentNullException.ThrowIfNull(factory, nameof(factory));

            ConnectionCredentials connection = GetConnectionCredentials(server, cluster);

            bool hasWriteRights =
                await _userService.HasWriteRightsToPlanningObject(connection, new PlanningContext() { Factory = factory.FactoryID });

            if (!hasWriteRights)
            {
                // Forbid passes the refusal to the authentication handler, and PostFactory is
                // never called.
                return Forbid();
            }

            ExecuteSqlCommandResult procedureResult = await _factoryService.PostFactory(connection, factory);

            // The submitted factory object is returned as the payload together with the procedure
            // result.
            return RenlarelResponse(procedureResult, factory);
        }

        /// <summary>
        /// Checks the write right at FACTORY level for the factoryID in the route, then returns the
        /// delete procedure's result.
        /// </summary>
        [HttpDelete]
        [RequiresPlanningWriteRight(UserPlanningRights.FACTORY)]
        [Route("{server}/{cluster}/factories/{factoryID}")]
        public async Task<ActionResult<RenlarelHttpResponse>> DeleteFactory(string server, string cluster, string factoryID)
        {
            ConnectionCredentials connection = GetConnectionCredentials(server, cluster);

            ExecuteSqlCommandResult procedureResult = await _factoryService.DeleteFactory(connection, factoryID);

            return RenlarelResponse(procedureResult);
        }

        /// <summary>
        /// Takes the same AddFactoryModel as CreateFactory but hands it to CopyFactory, under the
        /// CLUSTER write right.
        /// </summary>
        [HttpPost]
        [RequiresPlanningWriteRight(UserPlanningRights.CLUSTER)]
        [Route("{server}/{cluster}/factories/copy")]
        public async Task<ActionResult<RenlarelHttpResponse>> CopyFactory(string server, string cluster, [FromBody] AddFactoryModel addFactoryModel)
        {
            ConnectionCredentials connection = GetConnectionCredentials(server, cluster);

            ExecuteSqlCommandResult procedureResult = await _factoryService.CopyFactory(connection, addFactoryModel);

            return RenlarelResponse(procedureResult);
        }

        /// <summary>
        /// Has no rights attribute; access depends on the per-object check against SourceFactoryID
        /// below.
        /// </summary>
        [HttpPost]
        [Route("{server}/{cluster}/factories/move")]
        public async Task<ActionResult<RenlarelHttpResponse>> MoveFactory(string server, string cluster, [FromBody] MoveFactoryModel moveFactoryModel)
        {
            // Must run before SourceFactoryID is read, because a null body would otherwise throw
            // when the PlanningContext is built.
            ArgumentNullException.ThrowIfNull(moveFactoryModel, nameof(moveFactoryModel));

            ConnectionCredentials connection = GetConnectionCredentials(server, cluster);
            bool hasWriteRights =
                await _userService.HasWriteRightsToPlanningObject(connection, new PlanningContext() { Factory = moveFactoryModel.SourceFactoryID });

            if (!hasWriteRights)
            {
                return Forbid();
            }

            ExecuteSqlCommandResult procedureResult = await _factoryService.MoveFactory(connection, moveFactoryModel);

            return RenlarelResponse(procedureResult);
        }

        /// <summary>
        /// Fetches a collection of GlobalAttributeUsage rows from
        /// sx_pf_GET_Info_AllGlobalAttributeUsage, called with no parameters.
        /// </summary>
        [HttpGet]
        [RequiresPlanningReadRight(UserPlanningRights.CLUSTER)]
        [Route("{server}/{cluster}/global-attributes/usage")]
        public async Task<ActionResult<RenlarelHttpResponse<IReadOnlyCollection<GlobalAttributeUsage>>>> GetAllGlobalAttributeUsage(string server, string cluster)
        {
            ConnectionCredentials connection = GetConnectionCredentials(server, cluster);

            GetStoredProcedureResult<IReadOnlyCollection<GlobalAttributeUsage>> procedureResult =
                await _clusterConnector.GetCollection<GlobalAttributeUsage>(connection, "sx_pf_GET_Info_AllGlobalAttributeUsage", new { });

            return RenlarelResponse(procedureResult);
        }

        /// <summary>
        /// Needs write rights on two objects: the template's source factory and product line, and
        /// the target factory and product line.
        /// </summary>
        [HttpPost]
        [Route("{server}/{cluster}/template")]
        public async Task<ActionResult<RenlarelHttpResponse<Template>>> PostTemplate(string server, string cluster, [FromBody] Template template)
        {
            ArgumentNullException.ThrowIfNull(template, nameof(template));

            ConnectionCredentials connection = GetConnectionCredentials(server, cluster);

            // Both checks are awaited before either result is tested, so the second query runs
            // even when the first one already fails.
            bool hasWritePermissionsToTemplateProduct = await _userService.HasWriteRightsToPlanningObject(
                connection, new PlanningContext() { Factory = template.TemplateFactoryID, ProductLine = template.TemplateProductLineID });

            bool hasWritePermissionsToProduct =
                await _userService.HasWriteRightsToPlanningObject(connection, new PlanningContext() { Factory = template.FactoryID, ProductLine = template.ProductLineID });

            // Failing either check gives Forbid, and the template is not posted.
            if (!hasWritePermissionsToTemplateProduct || !hasWritePermissionsToProduct)
            {
                return Forbid();
            }

            ExecuteSqlCommandResult procedureResult = await _factoryService.PostTemplate(connection, template);

            return RenlarelResponse(procedureResult, template);
        }

        /// <summary>
        /// Follows the same two-object rights pattern as PostTemplate but calls PostTemplateAll and
        /// echoes the TemplateAll body.
        /// </summary>
        [HttpPost]
        [Route("{server}/{cluster}/template-all")]
        public async Task<ActionResult<RenlarelHttpResponse<TemplateAll>>> PostTemplateAll(string server, string cluster, [FromBody] TemplateAll templateAll)
        {
            ArgumentNullException.ThrowIfNull(templateAll, nameof(templateAll));

            ConnectionCredentials connection = GetConnectionCredentials(server, cluster);

            // Source rights come from TemplateFactoryID and TemplateProductLineID; the target
            // check below uses FactoryID and ProductLineID.
            bool hasWritePermissionsToTemplateProduct = await _userService.HasWriteRightsToPlanningObject(
                connection, new PlanningContext() {Factory = templateAll.TemplateFactoryID, ProductLine = templateAll.TemplateProductLineID });

            bool hasWritePermissionsToProduct =
                await _userService.HasWriteRightsToPlanningObject(connection, new PlanningContext() {Factory = templateAll.FactoryID, ProductLine = templateAll.ProductLineID });

            if (!hasWritePermissionsToTemplateProduct || !hasWritePermissionsToProduct)
            {
                return Forbid();
            }

            ExecuteSqlCommandResult procedureResult = await _factoryService.PostTemplateAll(connection, templateAll);

            return RenlarelResponse(procedureResult, templateAll);
        }

        /// <summary>
        /// Always responds 200 with an empty string array.
        /// </summary>
        [HttpGet]
        [RequiresDesignerIntegrationRight]
        [Route("{server}/{cluster}/tables")]
        public ActionResult<string[]> GetTables(string server, string cluster)
        {
            ConnectionCredentials connection = GetConnectionCredentials(server, cluster);

            string[] tables = [];

            return Ok(tables);
        }

        /// <summary>
        /// rowCount comes from the query string and defaults to 100 when omitted. Any exception
        /// becomes 400 with the exception's message as the body.
        /// </summary>
        [HttpGet]
        [RequiresDesignerIntegrationRight]
        [Route("{server}/{cluster}/tables/{tableName}")]
        public async Task<ActionResult<List<IDictionary<string, object>>>> GetTableData(string server, string cluster, string tableName, [FromQuery] int rowCount = 100)
        {
            ConnectionCredentials connection = GetConnectionCredentials(server, cluster);

            try
            {
                // ToListAsync reads the whole sequence inside the try, so errors raised while rows
                // are being read are also turned into 400.
                List<IDictionary<string, object>> records = await _clusterConnector.GetTableData(connection, tableName, rowCount).ToListAsync();

                return Ok(records);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        [HttpGet]
        [RequiresDesignerIntegrationRight]
        [Route("{server}/{cluster}/tables/{tableName}/column-names")]
        public async Task<ActionResult<List<string>>> GetTableColumnNames(string server, string cluster, string tableName)
        {
            ConnectionCredentials connection = GetConnectionCredentials(server, cluster);

            try
            {
                // The SQL service receives the connector's connection string instead of
                // ConnectionCredentials. ToArrayAsync reads all column info inside the try block.
                SqlTableColumnInfo[] columns = await _msSqlService.GetTableColumnInfo(_clusterConnector.GetConnectionString(connection), tableName).ToArrayAsync();
                // Only each column's Name is kept, in the order the service returned them.
                var columnNames = columns.Select(col => col.Name).ToList();

                return Ok(columnNames);

            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// The boolean from the connector is returned as the body. A failure during the check
        /// becomes 400 instead of false.
        /// </summary>
        [HttpGet]
        [RequiresDesignerIntegrationRight]
        [Route("{server}/{cluster}/tables/{tableName}/exists")]
        public async Task<ActionResult<bool>> TableExists(string server, string cluster, string tableName)
        {
            ConnectionCredentials connection = GetConnectionCredentials(server, cluster);

            try
            {
                return Ok(await _clusterConnector.TableExists(connection, tableName));
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Returns the first item from the connector's async sequence, or the type's default when
        /// the sequence is empty.
        /// </summary>
        [HttpGet]
        [RequiresDesignerIntegrationRight]
        [Route("{server}/{cluster}/tables/{tableName}/has-identity")]
        public async Task<ActionResult<List<string>>> TableHasIdentityColumns(string server, string cluster, string tableName)
        {
            ConnectionCredentials connection = GetConnectionCredentials(server, cluster);

            try
            {
                var result = await _clusterConnector.TableHasIdentityColumns(connection, tableName).FirstOrDefaultAsync();
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Runs the SqlQuery text from the body and returns every row as a dictionary of column
        /// names to values.
        /// </summary>
        [HttpPost]
        [RequiresDesignerIntegrationRight]
        [Route("{server}/{cluster}/query")]
        public async Task<ActionResult<List<IDictionary<string, object>>>> GetSqlQueryResult(string server, string cluster, [FromBody] ExecuteSqlQueryModel model)
        {
            ConnectionCredentials connection = GetConnectionCredentials(server, cluster);

            try
            {
                // The null-conditional means a missing body passes a null query to the connector
                // instead of throwing here. Any resulting exception is caught below and becomes
                // 400.
                IReadOnlyCollection<IDictionary<string, object>> result =
                    await _clusterConnector.ExecuteQueryAsync(connection, model?.SqlQuery).ToData();

                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }
    }
}
