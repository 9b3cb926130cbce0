namespace RENLAREL.Models.Integration.Sap;

/// <summary>
/// A column of a SAP table as read by RFC_READ_TABLE.
/// </summary>
public class SapSourceColumnInfo
{
    public string Name { get; set; }
    public string Type { get; set; }
    public string Description { get; set; }
    public int ColumnLength { get; set; }
    public int DecimalPlaces { get; set; }
}
