namespace RENLAREL.Models.AppConfiguration;

/// <summary>
/// What the client sees of a database server.
/// </summary>
public class DatabaseServerBase
{
    public string Description { get; set; }
    public int OrderIndex { get; set; }
}
