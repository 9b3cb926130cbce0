namespace RENLAREL.Models.AppConfiguration;

/// <summary>
/// The database servers as listed to the client.
/// </summary>
public class DatabaseServersList : Dictionary<string, DatabaseServerBase>
{
    public DatabaseServersList()
    {
    }

    public DatabaseServersList(IDictionary<string, DatabaseServerBase> databaseServers)
        : base(databaseServers)
    {
    }
}
