/*
 * Registers the authorization services and the custom requirement handlers, and it replaces the
 * default policy provider. This lets the policy names set by the Requires* attributes become
 * requirements at request time.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using RENLAREL.Authorization.Handlers;
using RENLAREL.Authorization.PolicyProviders;

namespace RENLAREL.Authorization.Extensions;

public static class ServiceCollectionExtensions
{
    public static void AddRenlarelAuthorization(this IServiceCollection services)
    {
        services.AddAuthorization();
        services.AddScoped<IAuthorizationHandler, ApplicationAdministratorRightHandler>();
        services.AddScoped<IAuthorizationHandler, DatabaseAdministratorRightHandler>();
        services.AddScoped<IAuthorizationHandler, DatabaseAccessRightHandler>();
        services.AddScoped<IAuthorizationHandler, PlanningWriteRightsHandler>();
        services.AddScoped<IAuthorizationHandler, PlanningReadRightsHandler>();
        services.AddScoped<IAuthorizationHandler, IntegrationRightsHandler>();
        // Singleton, because the provider builds its resolver tables once in its constructor,
        // while the handlers above are scoped, one set per request.
        services.AddSingleton<IAuthorizationPolicyProvider, RenlarelAuthorizationPolicyProvider>();
    }
}
