namespace RENLAREL.Models.Integration.Companies.CompanyCustomValues;

/// <summary>
/// Custom values of a company exported with KrExport (DATEV).
/// </summary>
public class KrExportCompanyCustomValues
{
    /// <summary>
    /// "KREXP".
    /// </summary>
    public string SourceType { get; set; }

    /// <summary>
    /// Financial years the company has data for.
    /// </summary>
    public string[] FinancialYears { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Folder of the company's KOST database, when it differs from the data source's data path.
    /// </summary>
    public string KostPath { get; set; }
}
