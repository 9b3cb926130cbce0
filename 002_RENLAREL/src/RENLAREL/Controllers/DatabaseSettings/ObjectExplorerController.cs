/*
 * Returns metadata for the database objects on the database picked by the server and cluster route
 * values. The rights attribute on the class covers its one action, which builds connection
 * credentials through the base controller and returns the object explorer service's result.
 */
using Microsoft.AspNetCore.Mvc;
using RENLAREL.Attributes.Authorize;
using RENLAREL.Extensions;
using RENLAREL.Filters.Action;
using RENLAREL.Models.DatabaseSettings;
using RENLAREL.Services;
using RENLAREL.Services.DatabaseSettings;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RENLAREL.Controllers.DatabaseSettings
{
    [PreventNullOrEmptyArguments]
    [RequiresDatabaseAdministratorRight]
    public class ObjectExplorerController : RENLARELController
    {
        private readonly IObjectExplorerService _objectExplorerService;

        public ObjectExplorerController(IResponseService responseService, IObjectExplorerService objectExplorerService) : base(responseService)
        {
            _objectExplorerService = objectExplorerService;
        }

        [HttpGet]
        [Route("GetAllObjects/{server}/{cluster}")]
        public async Task<IReadOnlyCollection<ObjectMetadata>> GetAllObjects(string server, string cluster)
        {
            var connectionCredentials = GetConnectionCredentials(server, cluster);

            // The service call is passed through the ToData extension and awaited, and the
            // collection is returned directly as the response body.
            return await _objectExplorerService.GetAllObjects(connectionCredentials).ToData();
        }
    }
}
