namespace RENLAREL.Models.Integration.Datev;

/// <summary>
/// What a KrExport call exports.
/// </summary>
public class DatevProcessExecutionDetails
{
    public string KrexpFile { get; set; }
    public string CompanyName { get; set; }
    public string FinancialYear { get; set; }
}
