/*
 * Serves SAP-backed data sources: browsing tables, reading rows and column metadata, building or
 * running the creation of integration tables, and executing control queries. The table endpoints
 * load the stored data source by ID through the data source service, resolve it, cast it to
 * SapDirectDataSource and query it, while integration tables and control queries go to the SAP
 * service. Table and integration table names arrive URL-encoded in the route and are decoded
 * before use. Every endpoint wraps its work in a try and returns any exception message as a 400
 * body.
 */
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using RENLAREL.Attributes.Authorize;
using RENLAREL.Filters.Action;
using RENLAREL.Models;
using RENLAREL.Models.Integration.DataSources;
using RENLAREL.Models.Integration.Sap;
using RENLAREL.Services;
using RENLAREL.Services.Integration.DataSources;

namespace RENLAREL.Controllers.Integration.DataSources
{
    [PreventNullOrEmptyArguments]
    public class SapController(
        IResponseService responseService,
        IDataSourceResolver dataSourceResolver,
        IDataSourceService dataSourceService,
        IClusterConnector clusterConnector,
        ISapService sapService)
        : RENLARELController(responseService)
    {
        private readonly IDataSourceResolver _dataSourceResolver = dataSourceResolver;
        private readonly IDataSourceService _dataSourceService = dataSourceService;
        private readonly IClusterConnector _clusterConnector = clusterConnector;
        private readonly ISapService _sapService = sapService;

        /// <summary>
        /// Gets all tables from SAP for the given datasource id.
        /// </summary>
        /// <param name="server">The server URL.</param>
        /// <param name="cluster">The SQL cluster.</param>
        /// <param name="dataSourceId">The data source id.</param>
        [HttpGet]
        [RequiresDesignerIntegrationRight]
        [Route("{server}/{cluster}/{dataSourceId}/tables")]
        public async Task<ActionResult<List<SapTableInfo>>> GetTables(string server, string cluster, string dataSourceId)
        {
            List<SapTableInfo> tables;
            try
            {
                var credentials = GetConnectionCredentials(server, cluster);
                var dataSource = await _dataSourceService.GetDataSource(credentials, dataSourceId);
                // The cast assumes the stored data source resolves to a SapDirectDataSource. Any
                // other type throws InvalidCastException, and a null result causes a
                // NullReferenceException on the next line; both end as a 400 with the exception
                // message.
                var sapDirectDataSource = (SapDirectDataSource)await _dataSourceResolver.ResolveDataSource(credentials, dataSource);
                // ToList runs inside the try, so errors raised while the tables are enumerated are
                // caught as well.
                tables = sapDirectDataSource.GetTables().ToList();
            }
            catch (Exception exception)
            {
                return BadRequest(exception.Message);
            }
            return Ok(tables);
        }

        /// <summary>
        /// Gets table data of the SAP table with the given name.
        /// </summary>
        /// <param name="server">The server URL.</param>
        /// <param name="cluster">The SQL cluster.</param>
        /// <param name="dataSourceId">The data source id.</param>
        /// <param name="sapTableName">The SAP table name.</param>
        /// <param name="model">The model containing filter expression and fields.</param>
        /// <param name="rowCount">The max row count.</param>
        /// <returns>The table data.</returns>
        [HttpPost]
        [RequiresDesignerIntegrationRight]
        [Route("{server}/{cluster}/{dataSourceId}/tables/{sapTableName}")]
        public async Task<ActionResult<List<Dictionary<string, object>>>> GetTableData(
            string server,
            string cluster,
            string dataSourceId,
            string sapTableName,
            [FromBody] GetSapTableDataModel model,
            [FromQuery] int rowCount = 100)
        {
            List<IDictionary<string, object>> tableData;
            try
            {
                var credentials = GetConnectionCredentials(server, cluster);
                // The explicit decode turns escapes into characters before the name reaches SAP;
                // for example "A%2FB" becomes "A/B".
                var decodedTableName = HttpUtility.UrlDecode(sapTableName);
                var dataSource = await _dataSourceService.GetDataSource(credentials, dataSourceId);
                var sapDirectDataSource = (SapDirectDataSource)await _dataSourceResolver.ResolveDataSource(credentials, dataSource);
                // rowCount is 100 when the query string omits it. A missing body leaves model
                // null, so reading its members throws, which ends as a 400.
                tableData = sapDirectDataSource.GetTableData(decodedTableName, model.FilterExpr, model.Fields, rowCount).ToList();
            }
            catch (Exception exception)
            {
                return BadRequest(exception.Message);
            }
            return Ok(tableData);
        }

        /// <summary>
        /// Gets column info of SAP table with the given name.
        /// </summary>
        /// <param name="server">The server URL.</param>
        /// <param name="cluster">The SQL cluster.</param>
        /// <param name="dataSourceId">The data source id.</param>
        /// <param name="sapTableName">The SAP table name.</param>
        /// <returns>A list of all columns of the given SAP table.</returns>
        [HttpGet]
        [RequiresDesignerIntegrationRight]
        [Route("{server}/{cluster}/{dataSourceId}/tables/{sapTableName}/column-info")]
        public async Task<ActionResult<List<SapSourceColumnInfo>>> GetTableColumnInfo(
            string server,
            string cluster,
            string dataSourceId,
            string sapTableName)
        {
            List<SapSourceColumnInfo> sapTableColumnInfo;
            try
            {
                var credentials = GetConnectionCredentials(server, cluster);
                // Decoding, loading and resolution all happen in the shared helper; its exceptions
                // surface here and become the 400.
                sapTableColumnInfo = await GetTableColumnInfoFromSap(credentials, dataSourceId, sapTableName);
            }
            catch (Exception exception)
            {
                return BadRequest(exception.Message);
            }
            return Ok(sapTableColumnInfo);
        }

        /// <summary>
        /// Fetches the SAP column metadata for the source table first. It then passes that
        /// metadata, the decoded integration table name and the request body to the SAP service,
        /// which creates the table. Returns an empty 200 on success.
        /// </summary>
        [HttpPost]
        [RequiresDesignerIntegrationRight]
        [Route("{server}/{cluster}/{dataSourceId}/{sapTableName}/integration-tables/{integrationTableName}")]
        public async Task<IActionResult> CreateIntegrationTable(
            string server,
            string cluster,
            string dataSourceId,
            string sapTableName,
            string integrationTableName,
            [FromBody] SapExtractionTable sapExtractionTable)
        {
            try
            {
                var credentials = GetConnectionCredentials(server, cluster);
                var decodedIntegrationTableName = HttpUtility.UrlDecode(integrationTableName);
                var sapTableColumnInfo = await GetTableColumnInfoFromSap(credentials, dataSourceId, sapTableName);
                await _sapService.CreateIntegrationTable(credentials, decodedIntegrationTableName, sapExtractionTable, sapTableColumnInfo);
            }
            catch (Exception exception)
            {
                return BadRequest(exception.Message);
            }
            return Ok();
        }

        /// <summary>
        /// Gathers the same inputs as CreateIntegrationTable but only returns the string built by
        /// GetCreateIntegrationTableScript. Credentials are used only to fetch the column metadata,
        /// not passed to the script call.
        /// </summary>
        [HttpPost]
        [RequiresDesignerIntegrationRight]
        [Route("{server}/{cluster}/{dataSourceId}/{sapTableName}/integration-tables/{integrationTableName}/query")]
        public async Task<ActionResult<string>> GetCreateIntegrationTableScript(
            string server,
            string cluster,
            string dataSourceId,
            string sapTableName,
            string integrationTableName,
            [FromBody] SapExtractionTable sapExtractionTable)
        {
            string query;
            try
            {
                var credentials = GetConnectionCredentials(server, cluster);
                var decodedIntegrationTableName = HttpUtility.UrlDecode(integrationTableName);
                var sapTableColumnInfo = await GetTableColumnInfoFromSap(credentials, dataSourceId, sapTableName);
                query = _sapService.GetCreateIntegrationTableScript(decodedIntegrationTableName, sapExtractionTable, sapTableColumnInfo);
            }
            catch (Exception exception)
            {
                return BadRequest(exception.Message);
            }
            return Ok(query);
        }

        /// <summary>
        /// Executes a control query and returns the response as a dictionary.
        /// </summary>
        /// <param name="server">The server URL.</param>
        /// <param name="cluster">The SQL cluster.</param>
        /// <returns>The response as a dictionary</returns>
        [HttpPost]
        [RequiresDesignerIntegrationRight]
        [Route("{server}/{cluster}/control-query")]
        public async Task<ActionResult<IReadOnlyCollection<IDictionary<string, object>>>> GetControlQueryResult(
            string server,
            string cluster,
            [FromBody] ExecuteSapControlQueryModel model)
        {
            try
            {
                var credentials = GetConnectionCredentials(server, cluster);
                // The data source ID comes from the request body rather than the route, and the
                // service receives it together with the control query text as sent.
                var controlQueryResponse = await _sapService.ExecuteControlQuery(credentials, model.ControlQuery, model.DataSourceID);
                return Ok(controlQueryResponse);
            }
            catch (Exception exception)
            {
                return BadRequest(exception.Message);
            }
        }

        /// <summary>
        /// Shared by the column-info endpoint and both integration-table endpoints. It decodes the
        /// table name, loads the stored data source, resolves it and casts it, so the same cast
        /// rules as in GetTables apply. It catches nothing and leaves error handling to its
        /// callers.
        /// </summary>
        private async Task<List<SapSourceColumnInfo>> GetTableColumnInfoFromSap(ConnectionCredentials connectionCredentials, string dataSourceId, string sapTableName)
        {
            var decodedTableName = HttpUtility.UrlDecode(sapTableName);
            var dataSource = await _dataSourceService.GetDataSource(connectionCredentials, dataSourceId);
            var sapDirectDataSource = (SapDirectDataSource)await _dataSourceResolver.ResolveDataSource(connectionCredentials, dataSource);
            return sapDirectDataSource.GetTableColumnInfo(decodedTableName).ToList();
        }
    }
}
