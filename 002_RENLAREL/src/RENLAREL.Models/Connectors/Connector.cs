namespace RENLAREL.Models.Connectors;

/// <summary>
/// A connector: the queries of a module for a source system (system.spGET_Connector).
/// </summary>
public class Connector : ConnectorBase
{
    public string Manufacturer { get; set; }
    public string ConnectorDescription { get; set; }
    public string ConnectorShortDescription { get; set; }
    public string ConnectorDescriptionURL { get; set; }
    public int ConnectorVersion { get; set; }
}
