using CsvHelper.Configuration;
using RENLAREL.Models.Integration.Companies;

namespace RENLAREL.Services.Integration.Companies
{
	/// <summary>
	/// Reads a company from the companies file of a data source
	/// (header "CompanyID;CompanyName;FinancialYearBegin;ChartsOfAccountsID;AccountLength").
	/// </summary>
	public sealed class CompanyMap : ClassMap<Company>
	{
		public CompanyMap()
		{
			Map(company => company.CompanyID).Name(nameof(Company.CompanyID));
			Map(company => company.CompanyName).Name(nameof(Company.CompanyName));
			Map(company => company.FinancialYearBegin).Name(nameof(Company.FinancialYearBegin)).Optional();
			Map(company => company.ChartsOfAccountsID).Name(nameof(Company.ChartsOfAccountsID)).Optional();
			Map(company => company.AccountLength).Name(nameof(Company.AccountLength)).Optional();
		}
	}
}
