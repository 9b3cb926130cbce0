namespace RENLAREL.Models.AppConfiguration;

/// <summary>
/// A database server: how to connect and which RENLAREL databases (clusters) it holds.
/// </summary>
public class DatabaseServer : DatabaseServerBase
{
    public string ConnectionString { get; set; }
    public DatabaseDefinition[] RegisteredDatabases { get; set; } = Array.Empty<DatabaseDefinition>();
}
