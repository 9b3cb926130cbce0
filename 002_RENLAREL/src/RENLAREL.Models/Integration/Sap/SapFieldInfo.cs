namespace RENLAREL.Models.Integration.Sap;

/// <summary>
/// Metadata of a SAP table field (DDIF_FIELDINFO_GET).
/// </summary>
public class SapFieldInfo
{
    public string FieldName { get; set; }
    public string DataType { get; set; }
    public string Description { get; set; }
    public int Length { get; set; }
    public int Decimals { get; set; }
}
