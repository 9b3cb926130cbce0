/*
 * Reads request arguments from an HTTP context and builds connection credentials and planning
 * contexts from them. GetArgument is the shared lookup: the other two methods call it with
 * alternative argument names, so a missing argument surfaces as a RenlarelException from there.
 * The user name is taken from the request's identity and may be null.
 */
using Microsoft.AspNetCore.Http;
using RENLAREL.Exceptions;
using RENLAREL.Models;
using RENLAREL.Models.Planning;
using RENLAREL.Models.Users;

namespace RENLAREL.Extensions;

public static class HttpContextExtensions
{
    public static string GetArgument(this HttpContext httpContext, params string[] argumentNames)
    {
        ArgumentNullException.ThrowIfNull(httpContext);
        ArgumentNullException.ThrowIfNull(argumentNames);

        // Names are tried in the given order, and for each name route values win over the query
        // string. With names ("server", "serverId") and only ?serverId=7 in the query, the result
        // is "7".
        foreach (var argumentName in argumentNames)
        {
            if (httpContext.Request.RouteValues.TryGetValue(argumentName, out var routeValue) && routeValue != null)
            {
                return routeValue.ToString() ?? string.Empty;
            }

            // A query key that is present but has an empty value is skipped, so the next name is
            // tried.
            if (httpContext.Request.Query.TryGetValue(argumentName, out var queryValue) && !string.IsNullOrEmpty(queryValue))
            {
                return queryValue.ToString();
            }
        }

        throw new RenlarelException("None of the expected arguments were specified. " +
                               $"Expected one of: {string.Join(", ", argumentNames)}");
    }

    public static ConnectionCredentials GetConnectionCredentials(this HttpContext httpContext)
    {
        ArgumentNullException.ThrowIfNull(httpContext);

        var serverName = httpContext.GetArgument("server", "serverId");
        var clusterName = httpContext.GetArgument("cluster", "clusterId");

        var username = httpContext.User.Identity?.Name;

        var connectionCredentials = new ConnectionCredentials
        {
            ServerName = serverName,
            ClusterName = clusterName,
            Username = username
        };

        return connectionCredentials;
    }

    /// <summary>
    /// The factory or product line (from the route or query) on which a planning right of the given level is checked; null for the cluster.
    /// </summary>
    public static PlanningContext GetPlanningContext(this HttpContext httpContext, UserPlanningRights planningRight)
    {
        // Only FACTORY and PRODUCTLINE yield a context; every other right returns null.
        return planningRight switch
        {
            UserPlanningRights.FACTORY => new PlanningContext
            {
                Factory = httpContext.GetArgument(["factory", "factoryId"])
            },
            UserPlanningRights.PRODUCTLINE => new PlanningContext
            {
                Factory = httpContext.GetArgument(["factory", "factoryId"]),
                ProductLine = httpContext.GetArgument(["productline", "productlineId"])
            },
            _ => null
        };
    }
}
