using Microsoft.AspNetCore.Http;
using RENLAREL.Exceptions;
using RENLAREL.Models;

namespace RENLAREL.Extensions;

public static class HttpContextExtensions
{
    public static string GetArgument(this HttpContext httpContext, params string[] argumentNames)
    {
        ArgumentNullException.ThrowIfNull(httpContext);
        ArgumentNullException.ThrowIfNull(argumentNames);

        foreach (var argumentName in argumentNames)
        {
            if (httpContext.Request.RouteValues.TryGetValue(argumentName, out var routeValue) && routeValue != null)
            {
                return routeValue.ToString() ?? string.Empty;
            }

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
}
