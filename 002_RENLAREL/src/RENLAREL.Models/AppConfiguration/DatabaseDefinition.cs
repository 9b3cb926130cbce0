namespace RENLAREL.Models.AppConfiguration;

/// <summary>
/// A RENLAREL database (cluster) on a database server.
/// </summary>
public class DatabaseDefinition
{
    public string Name { get; set; }
    public DatabaseVisibility Visibility { get; set; }

    /// <summary>
    /// SQL login used for the service user instead of the server's connection string credentials (optional).
    /// </summary>
    public string Username { get; set; }
    public string Password { get; set; }
}
