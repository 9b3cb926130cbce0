using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using RENLAREL.Authorization.Requirements;
using RENLAREL.Extensions;
using RENLAREL.Services.Cache;
using System;
using System.Threading.Tasks;

namespace RENLAREL.Authorization.Handlers;

/// <summary>
/// Grants <see cref="PlanningWriteRightsRequirement"/> when the user may write to the cluster, factory or product line
/// named in the route or query of the request.
/// </summary>
public class PlanningWriteRightsHandler : AuthorizationHandler<PlanningWriteRightsRequirement>
{
    private readonly IUserRightsCache _userRightsCache;
    private readonly IHttpContextAccessor _httpContextAccessor;

    public PlanningWriteRightsHandler(IUserRightsCache userRightsCache, IHttpContextAccessor httpContextAccessor)
    {
        _userRightsCache = userRightsCache;
        _httpContextAccessor = httpContextAccessor;
    }

    protected override async Task HandleRequirementAsync(AuthorizationHandlerContext context, PlanningWriteRightsRequirement requirement)
    {
        ArgumentNullException.ThrowIfNull(requirement);
        var httpContext = _httpContextAccessor.HttpContext;

        if (httpContext is null)
            return;

        var connectionCredentials = httpContext.GetConnectionCredentials();

        var planningContext = httpContext.GetPlanningContext(requirement.PlanningRight);

        if (await _userRightsCache.HasWriteRightsToPlanningObject(connectionCredentials, planningContext))
        {
            context.Succeed(requirement);
        }
    }
}
