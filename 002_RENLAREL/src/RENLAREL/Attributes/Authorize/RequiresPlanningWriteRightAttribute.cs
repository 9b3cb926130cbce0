/*
 * Requires planning write access at the given level by appending the enum name to the write
 * prefix, which the policy provider parses back into a PlanningWriteRightsRequirement.
 */
using Microsoft.AspNetCore.Authorization;
using RENLAREL.Authorization.PolicyProviders;
using RENLAREL.Models.Users;
using System;

namespace RENLAREL.Attributes.Authorize;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public class RequiresPlanningWriteRightAttribute : AuthorizeAttribute
{
    public UserPlanningRights Right { get; }

    public RequiresPlanningWriteRightAttribute(UserPlanningRights right)
    {
        // Example: PRODUCTLINE yields the policy name "PlanningWriteRight:PRODUCTLINE".
        Policy = $"{RenlarelAuthorizationPolicyProvider.PlanningWriteRightsPolicyPrefix}{right}";
    }
}
