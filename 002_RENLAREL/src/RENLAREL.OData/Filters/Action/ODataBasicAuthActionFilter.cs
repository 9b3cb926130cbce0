/*
 * Checks HTTP Basic credentials against the OData username and password stored for a server and
 * cluster. Server and cluster are read from the bound action arguments, and the expected pair
 * comes from the user preference service. The action runs only when the decoded header equals
 * "username:password"; otherwise the filter stops the request with 400 or 401. Any exception,
 * including a header that is not valid Base64, is logged and turned into a 400.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using RENLAREL.Models;
using RENLAREL.Services;
using Serilog;

namespace RENLAREL.OData.Filters.Action;

public class ODataBasicAuthActionFilter(
    IUserPreferenceService userPreferenceService) : ActionFilterAttribute
{
    public override void OnActionExecuting(ActionExecutingContext filterContext)
    {
        try
        {
            var authorizationHeader = filterContext.HttpContext.Request.Headers.Authorization
                .FirstOrDefault(s => s.StartsWith("Basic "));

            // With no Basic header the encoded value is empty and decodes to an empty string. That
            // string then fails the final comparison, giving 401.
            var encodedUsernamePassword = authorizationHeader?.Replace("Basic ", string.Empty) ?? string.Empty;
            var decodedUsernamePassword = Encoding.Default.GetString(Convert.FromBase64String(encodedUsernamePassword));

            string server = null, cluster = null;

            var arguments = filterContext.ActionArguments;

            if (arguments.TryGetValue("server", out var serverValue))
            {
                server = serverValue.ToString();
            }

            if (arguments.TryGetValue("cluster", out var clusterValue))
            {
                cluster = clusterValue.ToString();
            }

            // Server and cluster come from route values bound to action parameters. If either is
            // absent, the request fails with 400 before any credential lookup.
            if (string.IsNullOrEmpty(server) || string.IsNullOrEmpty(cluster))
            {
                filterContext.Result = new BadRequestObjectResult("Missing Server and or Cluster arguments");
                return;
            }

            // The username is fixed here, so only server and cluster vary between lookups.
            var connectionCredentials = new ConnectionCredentials
            {
                ServerName = server,
                ClusterName = cluster,
                Username = "SQL"
            };

            var odataUsername = userPreferenceService.GetODataUsername(connectionCredentials).Result;
            var odataPassword = userPreferenceService.GetODataPassword(connectionCredentials).Result;

            // An unset stored username or password rejects every caller for that server and
            // cluster.
            if (string.IsNullOrEmpty(odataUsername) || string.IsNullOrEmpty(odataPassword))
            {
                filterContext.Result = new UnauthorizedObjectResult("Account is unauthorized");
                return;
            }

            // Example: a stored user "a" with password "b" requires the header to decode to
            // exactly "a:b". The comparison is ordinal and case-sensitive.
            if (string.Equals(decodedUsernamePassword, $"{odataUsername}:{odataPassword}"))
            {
                base.OnActionExecuting(filterContext);
            }
            else
            {
                filterContext.Result = new UnauthorizedObjectResult("Account is unauthorized");
            }
        }
        catch (Exception exception)
        {
            Log.Error("Error under ODataActionFilter:\n\n" + exception.Message + "\n\n" + exception.StackTrace);
            filterContext.Result = new BadRequestObjectResult("Error On ODataActionFilter, check the logs for more information.");
        }
    }

    /// <summary>
    /// Sets a 401 status and reason phrase directly on the response rather than through an action
    /// result.
    /// </summary>
    protected void HandleUnauthorizedRequest(HttpContext context)
    {
        context.Response.StatusCode = 401;
        context.Response.HttpContext.Features.Get<IHttpResponseFeature>().ReasonPhrase = "Unauthorized";
    }
}
