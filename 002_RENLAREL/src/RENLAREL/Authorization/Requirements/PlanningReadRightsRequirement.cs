/*
 * Holds the planning level a read policy checks, and PlanningReadRightsHandler uses it to choose
 * which request arguments form the planning context.
 */
using Microsoft.AspNetCore.Authorization;
using RENLAREL.Models.Users;

namespace RENLAREL.Authorization.Requirements;

public class PlanningReadRightsRequirement : IAuthorizationRequirement
{
    public UserPlanningRights PlanningRight { get; }

    public PlanningReadRightsRequirement(UserPlanningRights right)
    {
        PlanningRight = right;
    }
}
