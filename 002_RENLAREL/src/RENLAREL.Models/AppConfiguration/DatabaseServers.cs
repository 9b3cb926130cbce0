using Newtonsoft.Json;

namespace RENLAREL.Models.AppConfiguration;

/// <summary>
/// The configured database servers by name.
/// </summary>
public class DatabaseServers : Dictionary<string, DatabaseServer>
{
    /// <summary>
    /// True when every server has a name and a connection string and every registered database has a name.
    /// </summary>
    [JsonIgnore]
    public bool IsValid => this.All(server =>
        !string.IsNullOrWhiteSpace(server.Key)
        && !string.IsNullOrWhiteSpace(server.Value?.ConnectionString)
        && (server.Value.RegisteredDatabases ?? Array.Empty<DatabaseDefinition>()).All(database => !string.IsNullOrWhiteSpace(database?.Name)));
}
