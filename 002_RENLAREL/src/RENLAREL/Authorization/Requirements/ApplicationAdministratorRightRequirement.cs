/*
 * Marker requirement with no data; ApplicationAdministratorRightHandler decides whether it is met.
 */
using Microsoft.AspNetCore.Authorization;

namespace RENLAREL.Authorization.Requirements;

public class ApplicationAdministratorRightRequirement : IAuthorizationRequirement
{
    public ApplicationAdministratorRightRequirement()
    {
    }
}
