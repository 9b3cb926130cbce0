/*
 * Marks a controller or action as needing the database administrator policy, which
 * RenlarelAuthorizationPolicyProvider resolves by its exact name, ignoring case.
 */
using Microsoft.AspNetCore.Authorization;
using RENLAREL.Authorization.PolicyProviders;
using System;

namespace RENLAREL.Attributes.Authorize;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public class RequiresDatabaseAdministratorRightAttribute : AuthorizeAttribute
{
    public RequiresDatabaseAdministratorRightAttribute() =>
        Policy = RenlarelAuthorizationPolicyProvider.DatabaseAdministratorPolicyName;
}
