/*
 * Restricts an MVC action to users whose integration right on the given server and cluster is the
 * designer right. It reads the server and cluster action arguments and combines them with the
 * signed-in user name. It then asks the user service for that user's single integration right as
 * text. Any other value stops the request with a 401, while missing arguments or lookup failures
 * give a 400.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using RENLAREL.Exceptions;
using RENLAREL.Models;
using RENLAREL.Models.Users;
using RENLAREL.Services;
using System;
using System.Threading.Tasks;

namespace RENLAREL.Filters.Action
{
    public class OnlyIntegrationDesigner : IAsyncActionFilter
    {
        private readonly IUserService _userService;

        public OnlyIntegrationDesigner(IUserService userService)
        {
            _userService = userService;
        }
        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            try
            {
                var server = GetArgument(context, "server");
                var cluster = GetArgument(context, "cluster");

                var connectionCredentials = new ConnectionCredentials
                {
                    ServerName = server,
                    ClusterName = cluster,
                    Username = context.HttpContext.User.Identity.Name
                };

                var singleRight = await _userService.GetIntegrationRights(connectionCredentials);

                // The right is compared with the text of UserIntegrationRights.DESIGNER ignoring
                // case, so a value that differs only in letter case still passes. A null right
                // throws here and ends up in the catch as a 400.
                if (!singleRight.ToLowerInvariant().Equals(UserIntegrationRights.DESIGNER.ToString().ToLowerInvariant()))
                {
                    context.Result = new UnauthorizedObjectResult("You don't have permissions to execute this operation.");
                    return;
                }

                await next();
            }
            catch (Exception ex)
            {
                context.Result = new BadRequestObjectResult(ex.Message);
            }
        }

        private string GetArgument(ActionExecutingContext context, string argumentName)
        {
            bool containsServerArgument = context.ActionArguments.TryGetValue(argumentName, out object server);
            if (!containsServerArgument)
            {
                throw new RenlarelException("Value for argument '$" + argumentName + "' is not specified.");
            }

            return server.ToString();
        }
    }
}
