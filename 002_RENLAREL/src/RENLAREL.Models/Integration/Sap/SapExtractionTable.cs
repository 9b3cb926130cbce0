namespace RENLAREL.Models.Integration.Sap;

/// <summary>
/// The fields of a SAP table to extract.
/// </summary>
public class SapExtractionTable
{
    public List<SapExtractionTableField> Fields { get; set; } = new();
}
