/*
 * Carries the integration rights a policy accepts. The constructor copies the sequence into a
 * read-only list, so later changes to the source don't reach it.
 */
using Microsoft.AspNetCore.Authorization;
using RENLAREL.Models.Users;
using System.Collections.Generic;
using System.Linq;

namespace RENLAREL.Authorization.Requirements;

public class IntegrationRightsRequirement : IAuthorizationRequirement
{
    public IReadOnlyCollection<UserIntegrationRights> AllowedRights { get; }

    public IntegrationRightsRequirement(IEnumerable<UserIntegrationRights> allowedRights)
    {
        AllowedRights = allowedRights.ToList().AsReadOnly();
    }
}
