/*
 * Marker requirement with no data; DatabaseAdministratorRightHandler decides whether it is met.
 */
using Microsoft.AspNetCore.Authorization;

namespace RENLAREL.Authorization.Requirements;

public class DatabaseAdministratorRightRequirement : IAuthorizationRequirement
{
    public DatabaseAdministratorRightRequirement()
    {
    }
}
