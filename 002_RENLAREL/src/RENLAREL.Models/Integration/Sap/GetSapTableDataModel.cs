namespace RENLAREL.Models.Integration.Sap;

/// <summary>
/// Query of rows of a SAP table.
/// </summary>
public class GetSapTableDataModel
{
    public string FilterExpr { get; set; }
    public List<string> Fields { get; set; } = new();
}
