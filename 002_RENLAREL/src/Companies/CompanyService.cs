/*
 * Reads, saves and deletes company records through stored procedures run by the cluster connector,
 * and also parses companies from semicolon-delimited CSV text. The three read methods all go
 * through the private GetCompanies overload, which always calls the same procedure and sends empty
 * strings for any filter left out. Write methods map null text fields to empty strings before
 * passing the company to the connector. Two helpers join companies into "dataSource|company" keys
 * separated by semicolons and split a single key back into its parts.
 */
using CsvHelper;
using CsvHelper.Configuration;
using System.Globalization;
using System.Text;
using RENLAREL.Extensions;
using RENLAREL.Models;
using RENLAREL.Models.Integration.Companies;
using Serilog;

namespace RENLAREL.Services.Integration.Companies
{
	public class CompanyService : ICompanyService
	{
		private readonly IClusterConnector _clusterConnector;

		public CompanyService(IClusterConnector clusterConnector)
		{
			_clusterConnector = clusterConnector;
		}

		public async Task<IReadOnlyCollection<Company>> GetAllCompanies(ConnectionCredentials connectionCredentials)
		{
			return await GetCompanies(connectionCredentials).ToData();
		}

		/// <inheritdoc />
		public async Task<IReadOnlyCollection<Company>> GetCompaniesOfDataSource(ConnectionCredentials connectionCredentials, string dataSourceID)
		{
			return await GetCompanies(connectionCredentials, dataSourceID).ToData();
		}

		/// <summary>
		/// An empty or null companyID returns null straight away, without querying the cluster.
		/// </summary>
		public async Task<Company> GetCompany(ConnectionCredentials connectionCredentials, string dataSourceID, string companyID)
		{
			if (string.IsNullOrEmpty(companyID)) return null;
			return await GetCompanies(connectionCredentials, dataSourceID, companyID).FirstOrDefault();
		}

		/// <summary>
		/// Null name, description, chart-of-accounts and currency values are sent as empty strings.
		/// The two members listed under output are passed in the same parameter object as the
		/// inputs.
		/// </summary>
		public async Task<ExecuteSqlCommandResult> PostCompany(ConnectionCredentials connectionCredentials, Company company)
		{
			return await _clusterConnector.ExecuteAsync(connectionCredentials,
				"global.spPOST_Company",
				new
				{
					//input
					company.DataSourceID,
					company.CompanyID,
					CompanyName = company.CompanyName ?? string.Empty,
					Description = company.Description ?? string.Empty,
					company.FinancialYearBegin,
					ChartsOfAccountsID = company.ChartsOfAccountsID ?? string.Empty,
					company.AccountLength,
					Currency = company.Currency ?? string.Empty,
					company.CustomValuesJSON,
					company.CustomValuesJSONUser,
					company.OwnerCODE,
					//output
					company.CompanyIDResult,
					company.MappingPriority
				});
		}

		public async Task<ExecuteSqlCommandResult> DeleteCompany(ConnectionCredentials connectionCredentials, Company company)
		{
			return await _clusterConnector.ExecuteAsync(connectionCredentials,
				"global.spDELETE_Company",
				new
				{
					//input
					company.DataSourceID,
					company.CompanyID
				});
		}

		/// <summary>
		/// Example: companyIDs ["A","B"] with dataSourceID "DS" gives "DS|A;DS|B". The guard is
		/// needed because Aggregate without a seed throws on an empty sequence, so null or empty
		/// input returns "" instead.
		/// </summary>
		public string GetCompanyKeysString(string[] companyIDs, string dataSourceID)
		{
			var companyKeys = "";

			if (companyIDs != null && companyIDs.Any())
			{
				companyKeys = companyIDs.Select(companyId => dataSourceID + "|" + companyId).Aggregate((companyKeys, companyKey) => companyKeys + ";" + companyKey);
			}

			return companyKeys;
		}

		/// <summary>
		/// Example: "DS|A" gives ("DS","A"). Empty segments are dropped, so "|A" and "A" both give
		/// ("A","A"), segments between the first and last are ignored, and "" gives (null, null).
		/// </summary>
		public (string, string) DeserializeCompanyKey(string companyKey)
		{
			string[] keySegments = companyKey.Split('|', StringSplitOptions.RemoveEmptyEntries);
			var dataSourceId = keySegments.FirstOrDefault();
			var companyId = keySegments.LastOrDefault();
			return (dataSourceId, companyId);
		}

		/// <summary>
		/// Null filters become empty strings, which is how the read methods ask for all companies
		/// or for all companies of one data source.
		/// </summary>
		private async Task<GetStoredProcedureResult<IReadOnlyCollection<Company>>> GetCompanies(ConnectionCredentials connectionCredentials, string dataSourceID = null, string companyID = null)
		{
			return await _clusterConnector.GetCollection<Company>(connectionCredentials,
				"global.spGET_Companies",
				new
				{
					DataSourceID = dataSourceID ?? string.Empty,
					CompanyID = companyID ?? string.Empty
				});
		}

		public async Task<List<Company>> GetCompanies(StreamReader reader)
		{
			List<Company> companies = new List<Company>();

			// Setting HeaderValidated to null turns off header checks. The missing-field and
			// bad-data handlers log instead of throwing, so reading goes on past those rows.
			// NoEscape mode reads quote characters as plain text.
			CsvConfiguration csvConfig = new CsvConfiguration(CultureInfo.InvariantCulture)
			{
				Encoding = Encoding.UTF8,
				Delimiter = ";",
				HeaderValidated = null,
				MissingFieldFound = context => Log.Error("Value for column " + context.HeaderNames[context.Index] + " is missing."),
				Mode = CsvMode.NoEscape,
				BadDataFound = context => Log.Error("Error parsing the field " + context.Field + ": " + context.RawRecord)
			};

			using var csv = new CsvReader(reader, csvConfig);

			// The CompanyMap registration must happen before GetRecordsAsync so that columns are
			// bound through that map.
			csv.Context.RegisterClassMap<CompanyMap>();
			await foreach (Company company in csv.GetRecordsAsync<Company>())
			{
				companies.Add(company);
			}

			return companies;
		}
	}
}
