namespace RENLAREL.Models.Integration.Odbc;

/// <summary>
/// The ODBC data source names (DSNs) registered for the user or for the system.
/// </summary>
public class OdbcDataSourceName
{
    /// <summary>"User" or "System".</summary>
    public string Type { get; set; }

    /// <summary>DSN name and its driver.</summary>
    public IDictionary<string, string> RegisteredDSNs { get; set; }
}
