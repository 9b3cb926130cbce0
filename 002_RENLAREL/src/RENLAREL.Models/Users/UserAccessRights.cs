namespace RENLAREL.Models.Users;

/// <summary>
/// What the current user may do in a cluster.
/// </summary>
public class UserAccessRights
{
    public bool IsDatabaseAdmin { get; set; }
    public bool HasClusterWriteRight { get; set; }

    /// <summary>
    /// The user's integration right (a <see cref="UserIntegrationRights"/> name), empty if none.
    /// </summary>
    public string IntegrationRights { get; set; }
}
