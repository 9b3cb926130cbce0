namespace RENLAREL.Models.Integration.Sap;

/// <summary>
/// A field of a SAP table to extract.
/// </summary>
public class SapExtractionTableField
{
    public string Name { get; set; }
}
