namespace RENLAREL.Models.Users;

/// <summary>
/// A user of a cluster.
/// </summary>
public class User
{
    public string UserName { get; set; }
    public string FullName { get; set; }
    public string Email { get; set; }
    public string IntegrationRights { get; set; }
    public bool IsClusterWriter { get; set; }
}
