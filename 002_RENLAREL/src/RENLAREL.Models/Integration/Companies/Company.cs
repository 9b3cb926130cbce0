namespace RENLAREL.Models.Integration.Companies;

/// <summary>
/// A company (Mandant) of a data source.
/// </summary>
public class Company
{
    public string CompanyID { get; set; }
    public string CompanyName { get; set; }
    public string Description { get; set; }
    public string DataSourceID { get; set; }
    public string ChartsOfAccountsID { get; set; }
    public string Currency { get; set; }

    /// <summary>
    /// Key of the company in the integration tables.
    /// </summary>
    public string CompanyKey { get; set; }

    /// <summary>
    /// First month of the financial year (1-12).
    /// </summary>
    public int? FinancialYearBegin { get; set; }
    public int? AccountLength { get; set; }
    public int? MappingPriority { get; set; }
    public string CustomValuesJSON { get; set; }
    public string CustomValuesJSONUser { get; set; }
    public string OwnerCODE { get; set; }
    public string CompanyIDResult { get; set; }

    /// <summary>
    /// Custom values of the company as an object of their source type (e.g. KrExportCompanyCustomValues).
    /// </summary>
    public object CustomValues { get; set; }
}
