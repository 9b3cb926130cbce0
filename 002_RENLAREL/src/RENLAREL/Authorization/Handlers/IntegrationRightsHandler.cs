/*
 * Grants an integration-rights requirement in one of two ways. Database administrators pass at
 * once. Otherwise the user's integration right, read from the cache, must match one of the rights
 * the requirement allows.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using RENLAREL.Authorization.Requirements;
using RENLAREL.Extensions;
using RENLAREL.Services.Cache;
using System.Threading.Tasks;
using System.Linq;
using System;

namespace RENLAREL.Authorization.Handlers;

public class IntegrationRightsHandler : AuthorizationHandler<IntegrationRightsRequirement>
{
    private readonly IUserRightsCache _userRightsCache;
    private readonly IHttpContextAccessor _httpContextAccessor;

    public IntegrationRightsHandler(IUserRightsCache userRightsCache, IHttpContextAccessor httpContextAccessor)
    {
        _userRightsCache = userRightsCache;
        _httpContextAccessor = httpContextAccessor;
    }

    protected override async Task HandleRequirementAsync(AuthorizationHandlerContext context, IntegrationRightsRequirement requirement)
    {
        var httpContext = _httpContextAccessor.HttpContext;

        if (httpContext is null)
            return;

        var connectionCredentials = httpContext.GetConnectionCredentials();

        // The admin check runs first, so admins pass even when the requirement lists no rights.
        if (await _userRightsCache.IsDatabaseAdmin(connectionCredentials))
        {
            context.Succeed(requirement);
            return;
        }

        // Below this point the requirement's AllowedRights is read.
        if (requirement is null)
            return;

        var userRight = await _userRightsCache.GetIntegrationRights(connectionCredentials);
        // The cache gives the right as a string, which is compared with each enum name ignoring
        // case; example: "designer" matches DESIGNER. An empty AllowedRights never matches.
        if (requirement.AllowedRights.Any(r => userRight.Equals(r.ToString(), StringComparison.OrdinalIgnoreCase)))
        {
            context.Succeed(requirement);
            return;
        }        
    }
}
