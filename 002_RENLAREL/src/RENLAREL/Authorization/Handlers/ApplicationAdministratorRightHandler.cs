/*
 * Grants the application administrator requirement when the user rights cache reports an
 * application admin, and unlike the other handlers it reads no connection credentials from the
 * request.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using RENLAREL.Authorization.Requirements;
using RENLAREL.Extensions;
using RENLAREL.Services.Cache;
using System.Threading.Tasks;

namespace RENLAREL.Authorization.Handlers;

public class ApplicationAdministratorRightHandler : AuthorizationHandler<ApplicationAdministratorRightRequirement>
{
    private readonly IUserRightsCache _userRightsCache;
    private readonly IHttpContextAccessor _httpContextAccessor;

    public ApplicationAdministratorRightHandler(IUserRightsCache userRightsCache, IHttpContextAccessor httpContextAccessor)
    {
        _userRightsCache = userRightsCache;
        _httpContextAccessor = httpContextAccessor;
    }

    protected override async Task HandleRequirementAsync(AuthorizationHandlerContext context, ApplicationAdministratorRightRequirement requirement)
    {
        var httpContext = _httpContextAccessor.HttpContext;

        // Outside an HTTP request the handler returns without calling Succeed, so the requirement
        // stays unmet and authorization fails.
        if (httpContext is null)
            return;

        // IsApplicationAdmin returns a plain bool; Task.FromResult only wraps it, so nothing here
        // runs asynchronously.
        if (await Task.FromResult(_userRightsCache.IsApplicationAdmin()))
        {
            context.Succeed(requirement);
        }
    }
}
