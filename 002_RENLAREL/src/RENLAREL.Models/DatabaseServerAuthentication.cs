namespace RENLAREL.Models;

/// <summary>
/// How to sign in to a database server.
/// </summary>
public enum DatabaseServerAuthentication
{
    SqlServerAuthentication,
    WindowsAuthentication,
    UserAssignedManagedIdentityAuthentication
}
