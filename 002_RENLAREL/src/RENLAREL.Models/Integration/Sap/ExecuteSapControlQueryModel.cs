namespace RENLAREL.Models.Integration.Sap;

/// <summary>
/// A control query to run for a SAP step.
/// </summary>
public class ExecuteSapControlQueryModel
{
    public string ControlQuery { get; set; }
    public string DataSourceID { get; set; }
}
