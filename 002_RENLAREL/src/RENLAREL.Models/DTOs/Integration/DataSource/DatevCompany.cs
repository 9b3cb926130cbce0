using RENLAREL.Models.Integration.Companies;

namespace RENLAREL.DTOs.Integration.DataSource;

/// <summary>
/// A company read from a DATEV client export, with its financial year.
/// </summary>
public class DatevCompany : Company
{
    public string FullFinancialYear { get; set; }
}
