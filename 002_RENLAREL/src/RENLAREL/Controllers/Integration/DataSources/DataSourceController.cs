/*
 * Exposes HTTP endpoints that manage stored data sources and test connection settings for a server
 * and cluster pair. Listing, fetching and deleting call the data source service with credentials
 * built from the route values. Posting, testing and the database queries first turn a raw JSON
 * body into a data source object, using a resolver taken from the factory on each request. Most
 * failures become 400 responses with fixed messages, and Serilog keeps the details. Two routes
 * without server or cluster segments return the host machine name and the local MSSQL instances
 * found by MsSqlHelper.
 */
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using RENLAREL.Attributes.Authorize;
using RENLAREL.DTOs.Integration.DataSources;
using RENLAREL.Filters.Action;
using RENLAREL.Models.Integration.DataSources;
using RENLAREL.Services;
using RENLAREL.Services.Integration.DataSources;

namespace RENLAREL.Controllers.Integration.DataSources
{
    [PreventNullOrEmptyArguments]
    public class DataSourceController(
        IResponseService responseService,
        IDataSourceService dataSourceService,
        IDataSourceResolverFactory dataSourceResolverFactory)
        : RENLARELController(responseService)
    {
        private readonly IDataSourceResolverFactory _dataSourceResolverFactory = dataSourceResolverFactory;
        private readonly IDataSourceService _dataSourceService = dataSourceService;

        /// <summary>
        /// Get all available data sources from database.
        /// </summary>
        [HttpGet]
        [RequiresDesignerIntegrationRight]
        [Route("{server}/{cluster}/datasources")]
        public async Task<ActionResult<List<SimpleDataSourceDTO>>> GetAllDataSources(string server, string cluster)
        {
            // Starts empty and receives the projected DTOs only after the service call succeeds;
            // on any failure the list is dropped and an error result is returned instead.
            List<SimpleDataSourceDTO> simpleDataSources = [];

            // The credential lookup sits inside the try, so its failures also go through the catch
            // chain below. The when filters are tried in order: FormatException and
            // CryptographicException each get their own message, and anything else falls to the
            // general catch, which has to stay last.
            try
            {
                var credentials = GetConnectionCredentials(server, cluster);
                var allDataSources = await _dataSourceService.GetAllDataSources(credentials);
                // Only the ID, name and source type of each stored data source are passed to the
                // DTO.
                simpleDataSources.AddRange(allDataSources
                    .Select(ds => new SimpleDataSourceDTO(ds.DataSourceID, ds.DataSourceName, ds.SourceType)));
            }
            catch (Exception e) when (e is FormatException)
            {
                return HandleGetAllDataSourcesException(e, "The connection json is not encrypted or is corrupted.");
            }
            catch (Exception e) when (e is CryptographicException)
            {
                // Unlike the other branches, this one appends the exception message to the text
                // sent to the client.
                return HandleGetAllDataSourcesException(e, "Error when decrypting the data (connection json), either encryption key or connection json is corrupted. \n\n " + e.Message);
            }
            catch (Exception e)
            {
                return HandleGetAllDataSourcesException(e, "Error retrieving the available data sources.");
            }
            return Ok(simpleDataSources);
        }

        /// <summary>
        /// Get data source from database with matching dataSourceID
        /// </summary>
        /// <param name="dataSourceID">id of dataSource to get.</param>
        [HttpGet]
        [RequiresDesignerIntegrationRight]
        [Route("{server}/{cluster}/datasources/{dataSourceID}")]
        public async Task<ActionResult<DataSource>> GetDataSource(string server, string cluster, string dataSourceID)
        {
            DataSource dataSourceDetails;
            try
            {
                var credentials = GetConnectionCredentials(server, cluster);
                // The service result is passed through unchanged, so a null from the service still
                // goes to Ok rather than to NotFound.
                dataSourceDetails = await _dataSourceService.GetDataSource(credentials, dataSourceID);
            }
            catch (Exception e)
            {
                // Any exception, including one from the credential lookup, gets the same generic
                // 400; only the log keeps the cause.
                Log.Error(e, "Error in method GetDataSourceAsync(): {Message}", e.Message);
                return BadRequest("Error retrieving the matching data source for the id.");
            }

            return Ok(dataSourceDetails);
        }

        /// <summary>
        /// Post data source with given model.
        /// </summary>
        ///  <param name="dataSourceData">Data to resolve data source model on server side. </param>
        [HttpPost]
        [RequiresDesignerIntegrationRight]
        [Route("{server}/{cluster}/datasources")]
        public async Task<ActionResult<string>> PostDataSource(string server, string cluster, [FromBody] JObject dataSourceData)
        {
            // Credential lookup and resolution run outside the try, so exceptions from them
            // propagate instead of becoming the 400 below.
            var credentials = GetConnectionCredentials(server, cluster);
            var dataSourceResolver = _dataSourceResolverFactory.GetDataSourceResolver();
            IDataSource dataSource = await dataSourceResolver.ResolveDataSource(credentials, dataSourceData);
            string dataSourceID = null;
            try
            {
                // A null from the resolver skips saving and leaves the ID null, so the check below
                // returns 400.
                if (dataSource != null)
                {
                    dataSourceID = await _dataSourceService.PostDataSource(credentials, dataSource);
                }
            }
            catch (Exception e)
            {
                // Save failures are logged and swallowed; the still empty ID then produces the 400
                // response.
                Log.Error(e, "Error when saving data source: {Message}", e.Message);
            }

            if (string.IsNullOrEmpty(dataSourceID))
            {
                return BadRequest("Data source could not be saved");
            }

            return Ok(dataSourceID);
        }

        /// <summary>
        /// Delete data source with matching dataSourceID from database.
        /// </summary>
        /// <param name="dataSourceID">id of the data source to delete.</param>
        [HttpDelete]
        [RequiresDesignerIntegrationRight]
        [Route("{server}/{cluster}/datasources/{dataSourceID}")]
        public async Task<IActionResult> DeleteDataSource(string server, string cluster, string dataSourceID)
        {
            var credentials = GetConnectionCredentials(server, cluster);

            // The existence check runs before the delete, so an unknown ID gets 404 and never
            // reaches the delete call.
            var ds = await _dataSourceService.GetDataSource(credentials, dataSourceID);
            if (ds == null)
            {
                return NotFound("Data source to delete not found.");
            }
            await _dataSourceService.DeleteDataSource(credentials, dataSourceID);
            return Ok();
        }


        /// <summary>
        /// Tests connection with given configuration.
        /// </summary>
        /// <param name="dataSourceData">Data to resolve data source model on server side</param>
        [HttpPost]
        [RequiresDesignerIntegrationRight]
        [Route("{server}/{cluster}/test-connection")]
        public async Task<IActionResult> TestConnection(string server, string cluster, [FromBody] JObject dataSourceData)
        {
            var credentials = GetConnectionCredentials(server, cluster);
            var dataSourceResolver = _dataSourceResolverFactory.GetDataSourceResolver();
            var dataSource = await dataSourceResolver.ResolveDataSource(credentials, dataSourceData);
            if (dataSource == null)
            {
                return BadRequest("Data source couldn't be identified");
            }

            // A null result means the connection succeeded; any other value is treated as the
            // error text and returned in the 400 body.
            var testConnectionResult = dataSource.TestConnection();

            if (testConnectionResult != null)
            {
                return BadRequest(testConnectionResult);
            }

            return Ok();
        }

        /// <summary>
        /// Gets connection string for given database datasource.
        /// </summary>
        /// <param name="dataSourceData">Data to resolve data source model on server side</param>
        [HttpPost]
        [RequiresDesignerIntegrationRight]
        [Route("{server}/{cluster}/connection-string")]
        public async Task<IActionResult> GetDatabaseDataSourceConnectionString(string server, string cluster, [FromBody] JObject dataSourceData)
        {
            var credentials = GetConnectionCredentials(server, cluster);
            var dataSourceResolver = _dataSourceResolverFactory.GetDataSourceResolver();
            // Uses the database-specific resolution, whose result provides GetConnectionString and
            // GetAllDatabasesAsync.
            var dataSource = await dataSourceResolver.ResolveDatabaseDataSource(credentials, dataSourceData);
            if (dataSource == null)
            {
                return BadRequest("Database Data source couldn't be identified");
            }

            var connectionString = dataSource.GetConnectionString();

            // Null and empty strings both count as failure.
            if (string.IsNullOrEmpty(connectionString))
            {
                return BadRequest("Couldn't resolve the connection string for given database datasource");
            }

            return Ok(connectionString);
        }

        /// <summary>
        /// Get all databases from given data source.
        /// </summary>
        [HttpPost]
        [RequiresDesignerIntegrationRight]
        [Route("{server}/{cluster}/databases")]
        public async Task<IActionResult> GetAllDatabases(string server, string cluster, [FromBody] JObject dataSourceData)
        {
            var credentials = GetConnectionCredentials(server, cluster);
            var dataSourceResolver = _dataSourceResolverFactory.GetDataSourceResolver();
            var dataSource = await dataSourceResolver.ResolveDatabaseDataSource(credentials, dataSourceData);
            // Stays null when resolution fails, so an unresolved data source and a null database
            // list give the same 400; an empty list still returns 200.
            List<string> databases = null;
            if (dataSource != null) databases = await dataSource.GetAllDatabasesAsync();

            if (databases == null)
            {
                return BadRequest("Connection to database not possible");
            }

            return Ok(databases);
        }

        /// <summary>
        /// Gets the server name from which this endpoint is called. In some cases the server name is needed,
        /// e.g. for SMO connection.
        /// </summary>
        /// <returns>The server name.</returns>
        [HttpGet]
        [Route("server-name")]
        public IActionResult GetServerName()
        {
            try
            {
                // Serializing wraps the name in JSON quotes, so the body is a JSON string literal.
                // Unlike the endpoints above, this one and the next have no rights attribute and
                // no server or cluster segments.
                string machineName = JsonConvert.SerializeObject(Environment.MachineName);
                return new OkObjectResult(machineName);
            }
            catch (Exception)
            {
                return BadRequest("Requesting of server name failed");
            }
        }

        /// <summary>
        /// Retrieves all of the local available MSSQL server instances.
        /// </summary>
        /// <returns>The available MSSQL server instances.</returns>
        [HttpGet]
        [Route("local-mssql-servers")]
        public IActionResult GetAllLocalMsSqlServer()
        {
            // The only failure signal checked here is a null result; any non-null result is
            // returned with 200.
            var localMsSqlServer = MsSqlHelper.ListLocalSqlInstances();

            if (localMsSqlServer == null)
            {
                return BadRequest("Requesting of instances failed");
            }

            return Ok(localMsSqlServer);
        }

        /// <summary>
        /// Shared by the catch branches of GetAllDataSources: it logs the full exception and sends
        /// only the given message to the client.
        /// </summary>
        BadRequestObjectResult HandleGetAllDataSourcesException(Exception e, string errorMessage)
        {
            Log.Error(e, "Error in method GetAllDataSources(): ");
            return BadRequest(errorMessage);
        }
    }
}
