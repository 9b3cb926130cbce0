using RENLAREL.DTOs.Integration.DataSource;

namespace RENLAREL.Services.Integration.DataSources
{
    /// <summary>
    /// DATEV companies are the same company when their company IDs match, whatever their financial year.
    /// </summary>
    public class DatevCompanyComparer : IEqualityComparer<DatevCompany>
    {
        public bool Equals(DatevCompany x, DatevCompany y)
        {
            return x?.CompanyID == y?.CompanyID;
        }

        public int GetHashCode(DatevCompany company)
        {
            return company.CompanyID?.GetHashCode() ?? 0;
        }
    }
}
