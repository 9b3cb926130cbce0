namespace RENLAREL.Models.Integration.Sap;

/// <summary>
/// A SAP table and its description.
/// </summary>
public class SapTableInfo
{
    public string Name { get; set; }
    public string Description { get; set; }
}
