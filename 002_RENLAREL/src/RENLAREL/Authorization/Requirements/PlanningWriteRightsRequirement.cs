/*
 * Holds the planning level a write policy checks, which the policy provider parses from the policy
 * name.
 */
using Microsoft.AspNetCore.Authorization;
using RENLAREL.Models.Users;

namespace RENLAREL.Authorization.Requirements;

public class PlanningWriteRightsRequirement : IAuthorizationRequirement
{
    public UserPlanningRights PlanningRight { get; }

    public PlanningWriteRightsRequirement(UserPlanningRights right)
    {
        PlanningRight = right;
    }
}
