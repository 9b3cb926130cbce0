/*
 * Grants the database administrator requirement when the rights cache reports that the credentials
 * taken from the current HTTP context belong to a database admin.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using RENLAREL.Authorization.Requirements;
using RENLAREL.Extensions;
using RENLAREL.Services.Cache;
using System.Threading.Tasks;

namespace RENLAREL.Authorization.Handlers;

public class DatabaseAdministratorRightHandler : AuthorizationHandler<DatabaseAdministratorRightRequirement>
{
    private readonly IUserRightsCache _userRightsCache;
    private readonly IHttpContextAccessor _httpContextAccessor;

    public DatabaseAdministratorRightHandler(IUserRightsCache userRightsCache, IHttpContextAccessor httpContextAccessor)
    {
        _userRightsCache = userRightsCache;
        _httpContextAccessor = httpContextAccessor;
    }

    protected override async Task HandleRequirementAsync(AuthorizationHandlerContext context, DatabaseAdministratorRightRequirement requirement)
    {
        var httpContext = _httpContextAccessor.HttpContext;

        // With no HTTP context, Succeed is never called and the requirement fails.
        if (httpContext is null)
            return;

        var connectionCredentials = httpContext.GetConnectionCredentials();

        // The result depends only on the credentials from the request, not on anything in the
        // requirement.
        if (await _userRightsCache.IsDatabaseAdmin(connectionCredentials))
        {
            context.Succeed(requirement);
        }
    }
}
