/*
 * Lets an MVC action run only when the signed-in user has integration rights on the server and
 * cluster named in the action's arguments. The filter reads both arguments and pairs them with the
 * user name. It then asks the user service whether that user holds the rights there. A positive
 * answer lets the request continue, and a negative one ends it with a 401.
 */
using Microsoft.AspNetCore.Mvc.Filters;
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using RENLAREL.Services;
using RENLAREL.Models;
using RENLAREL.Exceptions;

namespace RENLAREL.Filters.Action
{
    public class CheckIntegrationRights : IAsyncActionFilter
    {
        private readonly IUserService _userService;

        public CheckIntegrationRights(IUserService userService)
        {
            _userService = userService;
        }
        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            try
            {
                // If an argument is missing, an exception is thrown here, and the catch below
                // turns it into a 400 carrying the exception's message.
                var server = GetArgument(context, "server");
                var cluster = GetArgument(context, "cluster");

                var connectionCredentials = new ConnectionCredentials
                {
                    ServerName = server,
                    ClusterName = cluster,
                    Username = context.HttpContext.User.Identity.Name
                };

                var hasRights = await _userService.HasRightsToIntegration(connectionCredentials);

                if (!hasRights)
                {
                    context.Result = new UnauthorizedObjectResult("You don't have permissions to the Data Flows module.");
                    // Setting Result and returning without calling next short-circuits the
                    // pipeline, so the action itself never runs.
                    return;
                }

                await next();
            }
            catch (Exception ex)
            {
                // Missing arguments and failures of the rights check are reported as a 400 with
                // the exception's message instead of a 401.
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

            // If the argument is present but its value is null, a NullReferenceException is thrown
            // here, which the caller's catch also turns into a 400.
            return server.ToString();
        }
    }
}
