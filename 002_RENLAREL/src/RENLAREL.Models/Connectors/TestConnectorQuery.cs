namespace RENLAREL.Models.Connectors;

/// <summary>
/// A connector query to try against a data source with sample parameter values.
/// </summary>
public class TestConnectorQuery
{
    public string Query { get; set; }
    public int TopRows { get; set; }
    public TestConnectorQueryParameters Parameters { get; set; } = new();
}
