/*
 * Requires planning read access at the given level by appending the enum name to the read prefix,
 * which the policy provider parses back into a PlanningReadRightsRequirement.
 */
using Microsoft.AspNetCore.Authorization;
using RENLAREL.Authorization.PolicyProviders;
using RENLAREL.Models.Users;
using System;

namespace RENLAREL.Attributes.Authorize;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public class RequiresPlanningReadRightAttribute : AuthorizeAttribute
{
    public UserPlanningRights Right { get; }

    public RequiresPlanningReadRightAttribute(UserPlanningRights right)
    {
        // Example: FACTORY yields the policy name "PlanningReadRight:FACTORY".
        Policy = $"{RenlarelAuthorizationPolicyProvider.PlanningReadRightsPolicyPrefix}{right}";
    }
}
