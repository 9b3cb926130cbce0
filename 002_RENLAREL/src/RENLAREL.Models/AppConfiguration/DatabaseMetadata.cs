namespace RENLAREL.Models.AppConfiguration;

/// <summary>
/// A database (cluster) as shown on the start page.
/// </summary>
public class DatabaseMetadata
{
    public string DatabaseId { get; set; }
    public string DatabaseName { get; set; }
    public string Description { get; set; }
    public DatabaseVisibility Visibility { get; set; }
    public bool MaintenanceMode { get; set; }
    public byte[] Logo { get; set; }
}
