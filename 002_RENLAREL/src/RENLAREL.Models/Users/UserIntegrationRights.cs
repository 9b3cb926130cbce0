namespace RENLAREL.Models.Users;

/// <summary>
/// Integration rights of a user.
/// </summary>
public enum UserIntegrationRights
{
    DESIGNER,
    EXECUTOR
}
