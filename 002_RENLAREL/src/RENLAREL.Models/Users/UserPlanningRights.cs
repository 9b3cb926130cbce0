namespace RENLAREL.Models.Users;

/// <summary>
/// Level of the planning hierarchy a planning right is checked on.
/// </summary>
public enum UserPlanningRights
{
    CLUSTER,
    FACTORY,
    PRODUCTLINE
}
