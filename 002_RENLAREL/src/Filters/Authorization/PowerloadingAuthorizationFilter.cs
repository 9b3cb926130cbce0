using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using RENLAREL.Models;
using RENLAREL.Services;
using System;
using System.Threading.Tasks;

namespace RENLAREL.Filters.Authorization
{
    /// <summary>
    /// Lets a PowerLoader request through only for a signed-in user who has rights to the planning of the cluster named in the route.
    /// </summary>
    public class PowerloadingAuthorizationFilter : IAsyncAuthorizationFilter
    {
        private readonly IUserService _userService;

        public PowerloadingAuthorizationFilter(IUserService userService)
        {
            _userService = userService;
        }

        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            var identity = context.HttpContext.User.Identity;
            if (identity == null || !identity.IsAuthenticated || string.IsNullOrEmpty(identity.Name))
            {
                context.Result = new ChallengeResult();
                return;
            }

            var server = context.RouteData.Values["server"]?.ToString();
            var cluster = context.RouteData.Values["cluster"]?.ToString();
            if (string.IsNullOrEmpty(server) || string.IsNullOrEmpty(cluster))
            {
                context.Result = new BadRequestObjectResult("Server and cluster must be specified.");
                return;
            }

            var connectionCredentials = new ConnectionCredentials
            {
                ServerName = server,
                ClusterName = cluster,
                Username = identity.Name
            };

            try
            {
                if (!await _userService.HasRightsToPlanning(connectionCredentials))
                {
                    context.Result = new UnauthorizedObjectResult("You don't have permissions to run a powerloading operation.");
                }
            }
            catch (Exception ex)
            {
                context.Result = new BadRequestObjectResult(ex.Message);
            }
        }
    }
}
