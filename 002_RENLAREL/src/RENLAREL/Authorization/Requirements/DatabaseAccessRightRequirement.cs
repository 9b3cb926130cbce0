/*
 * Marker requirement with no data; DatabaseAccessRightHandler decides whether it is met.
 */
using Microsoft.AspNetCore.Authorization;

namespace RENLAREL.Authorization.Requirements;

public class DatabaseAccessRightRequirement : IAuthorizationRequirement
{
    public DatabaseAccessRightRequirement()
    {
    }
}
