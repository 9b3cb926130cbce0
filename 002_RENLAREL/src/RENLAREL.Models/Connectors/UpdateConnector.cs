namespace RENLAREL.Models.Connectors;

/// <summary>
/// A connector and its changed values.
/// </summary>
public class UpdateConnector
{
    public Connector Connector { get; set; }
    public Connector UpdatedConnector { get; set; }
}
