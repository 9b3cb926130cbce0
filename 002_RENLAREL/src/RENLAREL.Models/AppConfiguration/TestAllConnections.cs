namespace RENLAREL.Models.AppConfiguration;

/// <summary>
/// A database server and the users to test against all its databases.
/// </summary>
public class TestAllConnections
{
    public DatabaseServer DatabaseServer { get; set; }
    public List<string> Users { get; set; } = new();
}
