/*
 * OData endpoint that reads and posts entities through a named procedure on a given server and
 * cluster. Each action turns the server and cluster arguments into ConnectionCredentials with no
 * username. It passes them, with the procedure name, to IODataService, the controller's only
 * state. EnableQuery then applies OData query options such as $filter to what the service returns.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using RENLAREL.Attributes;
using RENLAREL.Models;
using RENLAREL.OData.Models;
using RENLAREL.OData.Services;
using System.Collections.Generic;
using System.Threading.Tasks;
using RENLAREL.OData.Filters.Action;


namespace RENLAREL.OData.Controllers
{
    /// <summary>
    /// AllowAnonymous skips the default authorization policy, but requests still pass
    /// HttpBasicAuthorize and ODataBasicAuthActionFilter. ServiceFilter resolves that filter from
    /// dependency injection, so it must be registered there.
    /// </summary>
    [AllowAnonymous]
    [HttpBasicAuthorize]
    [ServiceFilter(typeof(ODataBasicAuthActionFilter))]
    public class RenlarelODataController : ODataController
    {
        private readonly IODataService _oDataService;

        public RenlarelODataController(IODataService oDataService)
        {
            _oDataService = oDataService;
        }

        /// <summary>
        /// Responses are capped at 5000 entities, and a next link points to the rest.
        /// </summary>
        [EnableQuery(PageSize = 5000)]
        public async Task<ActionResult<IReadOnlyCollection<RenlarelOData>>> Get(
            string server,
            string cluster,
            string procedure)
        {
            var connectionCredentials = new ConnectionCredentials
            {
                ServerName = server,
                ClusterName = cluster
            };

            var entities = await _oDataService.GetEntities(connectionCredentials, procedure);

            return Ok(entities);
        }

        [EnableQuery]
        public async Task<ActionResult<RenlarelOData>> Get(
            string server,
            string cluster,
            string procedure,
            [FromRoute] int key)
        {
            var connectionCredentials = new ConnectionCredentials
            {
                ServerName = server,
                ClusterName = cluster
            };

            var entity = await _oDataService.GetSingleEntity(connectionCredentials, procedure, key);

            // A missing entity gives 404 rather than an empty 200.
            if (entity == null)
            {
                return NotFound();
            }
            return Ok(entity);
        }

        [EnableQuery(PageSize = 5000)]
        public async Task<ActionResult> Post(
        string server,
        string cluster,
        string procedure,
        [FromBody] dynamic POSTBody)
        {
            // Returns 400 with the model errors when binding the body failed.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var connectionCredentials = new ConnectionCredentials
            {
                ServerName = server,
                ClusterName = cluster
            };

            // The dynamic body is passed through as is, and the service's result is returned with
            // 200.
            dynamic result = await _oDataService.PostEntity(connectionCredentials, procedure, POSTBody);

            return Ok(result);
        }
    }
}
