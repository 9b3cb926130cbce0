namespace RENLAREL.Models.AppConfiguration;

/// <summary>
/// A connection string to test.
/// </summary>
public class TestConnectionModel
{
    public string ConnectionString { get; set; }
    public string TargetServer { get; set; }
    public string TargetDatabase { get; set; }
}
