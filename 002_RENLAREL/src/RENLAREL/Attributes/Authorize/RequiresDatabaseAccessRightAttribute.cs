/*
 * Marks a controller or action as needing the database access policy, which
 * RenlarelAuthorizationPolicyProvider resolves by its exact name, ignoring case.
 */
using Microsoft.AspNetCore.Authorization;
using RENLAREL.Authorization.PolicyProviders;
using System;

namespace RENLAREL.Attributes.Authorize;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public class RequiresDatabaseAccessRightAttribute : AuthorizeAttribute
{
    public RequiresDatabaseAccessRightAttribute() =>
        Policy = RenlarelAuthorizationPolicyProvider.DatabaseAccessPolicyName;
}
