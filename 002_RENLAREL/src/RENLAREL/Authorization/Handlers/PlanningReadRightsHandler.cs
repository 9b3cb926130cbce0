/*
 * Decides planning read access. Depending on the level in the requirement, it takes the factory
 * and product line identifiers from the current request, puts them in a PlanningContext, and asks
 * the rights cache whether the caller's credentials may read that object.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using RENLAREL.Authorization.Requirements;
using RENLAREL.Constants;
using RENLAREL.Extensions;
using RENLAREL.Models.Planning;
using RENLAREL.Models.Users;
using RENLAREL.Services.Cache;
using System;
using System.Threading.Tasks;

namespace RENLAREL.Authorization.Handlers;

public class PlanningReadRightsHandler : AuthorizationHandler<PlanningReadRightsRequirement>
{
    private readonly IUserRightsCache _userRightsCache;
    private readonly IHttpContextAccessor _httpContextAccessor;

    public PlanningReadRightsHandler(IUserRightsCache userRightsCache, IHttpContextAccessor httpContextAccessor)
    {
        _userRightsCache = userRightsCache;
        _httpContextAccessor = httpContextAccessor;
    }

    protected override async Task HandleRequirementAsync(AuthorizationHandlerContext context, PlanningReadRightsRequirement requirement)
    {
        // A null requirement throws here rather than failing quietly.
        ArgumentNullException.ThrowIfNull(requirement);
        var httpContext = _httpContextAccessor.HttpContext;

        if (httpContext is null)
            return;

        var connectionCredentials = httpContext.GetConnectionCredentials();

        // Stays null for any level other than FACTORY or PRODUCTLINE, and that null is what the
        // cache receives.
        PlanningContext? planningContext =  null;
        switch (requirement.PlanningRight)
        {
            // GetArgument gets both accepted argument names, factory and factoryId, for the same
            // value.
            case UserPlanningRights.FACTORY:
                planningContext = new PlanningContext
                {
                    Factory = httpContext.GetArgument(["factory", "factoryId"])
                };
                break;
            // The product line level fills in both the factory and the product line.
            case UserPlanningRights.PRODUCTLINE:
                planningContext = new PlanningContext
                {
                    Factory = httpContext.GetArgument(["factory", "factoryId"]),
                    ProductLine = httpContext.GetArgument(["productline", "productlineId"])
                };
                break;
        }

        // Succeed is called only when the cache confirms read rights; otherwise the requirement
        // stays unmet.
        if (await _userRightsCache.HasReadRightsToPlanningObject(connectionCredentials, planningContext))
        {
            context.Succeed(requirement);
        }
    }
}
