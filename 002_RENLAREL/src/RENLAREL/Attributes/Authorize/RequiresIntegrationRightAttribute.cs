/*
 * Turns a list of integration rights into a policy name, which the policy provider's prefix
 * resolver parses back into an IntegrationRightsRequirement, and with no arguments it allows
 * DESIGNER or EXECUTOR.
 */
using Microsoft.AspNetCore.Authorization;
using RENLAREL.Authorization.PolicyProviders;
using RENLAREL.Models.Users;
using System;
using System.Linq;

namespace RENLAREL.Attributes.Authorize;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public class RequiresIntegrationRightAttribute : AuthorizeAttribute
{
    public UserIntegrationRights[] Rights { get; }

    public RequiresIntegrationRightAttribute() : this(
        UserIntegrationRights.DESIGNER, UserIntegrationRights.EXECUTOR)
    {
    }

    public RequiresIntegrationRightAttribute(params UserIntegrationRights[] rights)
    {
        // Example: DESIGNER and EXECUTOR give "DESIGNER,EXECUTOR", so Policy becomes
        // "IntegrationRight:DESIGNER,EXECUTOR"; an empty array leaves just the prefix.
        var rightsText = string.Join(",", rights.Select(r => r.ToString()));
        Policy = $"{RenlarelAuthorizationPolicyProvider.IntegrationRightsPolicyPrefix}{rightsText}";
    }
}
