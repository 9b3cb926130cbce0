/*
 * Declares company lookup and upkeep against a database reached through ConnectionCredentials. A
 * single company is addressed by a data-source ID plus a company ID.
 */
using RENLAREL.Models;
using RENLAREL.Models.Integration.Companies;
using System.Collections.Generic;

namespace RENLAREL.Services.Integration.Companies
{
    public interface ICompanyService
    {
        Task<IReadOnlyCollection<Company>> GetAllCompanies(ConnectionCredentials connectionCredentials);

        Task<IReadOnlyCollection<Company>> GetCompaniesOfDataSource(ConnectionCredentials connectionCredentials, string dataSourceID);

        Task<Company> GetCompany(ConnectionCredentials connectionCredentials, string dataSourceID, string companyID);

        Task<ExecuteSqlCommandResult> PostCompany(ConnectionCredentials connectionCredentials, Company company);

        Task<ExecuteSqlCommandResult> DeleteCompany(ConnectionCredentials connectionCredentials, Company company);

        /// <summary>
        /// Builds one string from several company IDs that share one data-source ID.
        /// DeserializeCompanyKey, further down, goes the other way and returns the (dataSourceID,
        /// companyID) pair from a single key string.
        /// </summary>
        string GetCompanyKeysString(string[] companyIDs, string dataSourceID);

        /// <summary>
        /// Reads companies from a StreamReader instead of the database, so it takes no credentials.
        /// </summary>
        Task<List<Company>> GetCompanies(StreamReader streamReader);

        (string dataSourceID, string companyID) DeserializeCompanyKey(string companyKey);
    }
}
