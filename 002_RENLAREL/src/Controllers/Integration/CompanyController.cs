/*
 * Serves HTTP endpoints that list, create, update and delete company records for a server and
 * cluster. Each endpoint builds ConnectionCredentials from the route and passes persistence to
 * ICompanyService. Writes first go through ValidateCompanies, which returns the first failing
 * ValidationResult or null, so callers test for non-null rather than IsValid. The bulk POST and
 * the PATCH both funnel into PostCompaniesBase, which skips companies without a CompanyID and can
 * move each company to a target data source. Listing the companies that a data source's source
 * system offers goes through IDataSourceService, a resolver from IDataSourceResolverFactory and
 * the resolved IDataSource, and any failure there becomes a 400 carrying the full exception
 * message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FluentValidation.Results;
using Microsoft.AspNetCore.Mvc;
using RENLAREL.Attributes.Authorize;
using RENLAREL.Exceptions;
using RENLAREL.Extensions;
using RENLAREL.Filters.Action;
using RENLAREL.Models;
using RENLAREL.Models.Controllers;
using RENLAREL.Models.Integration.Companies;
using RENLAREL.Models.Integration.DataSources;
using RENLAREL.Services;
using RENLAREL.Services.Integration.Companies;
using RENLAREL.Services.Integration.DataSources;
using RENLAREL.Validators.Integration.Companies;
using Serilog;

namespace RENLAREL.Controllers.Integration
{
    [PreventNullOrEmptyArguments]
    public class CompanyController : RENLARELController
    {
        /// <summary>
        /// Assigned only inside GetAllCompaniesFromDataSourceSourceSystem, from the resolver,
        /// rather than in the constructor; the same holds for _dataSourceResolver below.
        /// </summary>
        private IDataSource _dataSource;
        private readonly ICompanyService _companyService;
        private readonly IDataSourceResolverFactory _dataSourceResolverFactory;
        private readonly IDataSourceService _dataSourceService;
        private IDataSourceResolver _dataSourceResolver;

        public CompanyController(IResponseService responseService, ICompanyService companyService,
            IDataSourceResolverFactory dataSourceResolverFactory, IDataSourceService dataSourceService) : base(
            responseService)
        {
            _companyService = companyService;
            _dataSourceResolverFactory = dataSourceResolverFactory;
            _dataSourceService = dataSourceService;
        }

        [HttpGet]
        [PreventNullOrEmptyArguments("server", "cluster", "dataSourceID", "sourceSystem")]
        [RequiresDesignerIntegrationRight]
        [Route("{server}/{cluster}/datasource/{dataSourceID}/sourceSystem/{sourceSystemId}/module/{moduleID}")]
        public async Task<ActionResult<IReadOnlyCollection<Company>>> GetAllCompaniesFromDataSourceSourceSystem(
            string server, string cluster, string dataSourceID, string sourceSystemId, string? moduleID = null)
        {
            // Any exception from the lookup, the resolution or the retrieval, including the
            // RenlarelException thrown below, lands in the catch and is returned as a 400 with the
            // text from GetFullMessage.
            try
            {
                ConnectionCredentials connectionCredentials = GetConnectionCredentials(server, cluster);
                // The stored DataSource record is loaded first; the resolver then turns it into an
                // IDataSource that can query companies.
                DataSource dataSource = await _dataSourceService.GetDataSource(connectionCredentials, dataSourceID);
                _dataSourceResolver = _dataSourceResolverFactory.GetDataSourceResolver();
                _dataSource = await _dataSourceResolver.ResolveDataSource(connectionCredentials, dataSource);

                // A null resolution is thrown rather than returned so that it goes through the
                // same logging and 400 path as other failures.
                if (_dataSource == null)
                {
                    throw new RenlarelException("Could not resolve datasource with id: \"" + dataSourceID + "\" while trying to retrieve available companies.");
                }
                
                IReadOnlyCollection<Company> results =
                    await _dataSource.GetAllCompaniesAsync(connectionCredentials, sourceSystemId, moduleID);
                return Ok(results);
            }
            catch (Exception e)
            {
                string message = e.GetFullMessage();
                Log.Error("Error when retrieving all companies from data source: " + message);

                return BadRequest(message);
            }
        }

        /// <summary>
        /// Validation runs before any deletion, so an invalid body leaves the stored companies
        /// untouched. With deleteUnselectedCompanies true, which is the default, stored companies
        /// of the data source that are missing from the body are deleted before the rest are
        /// posted.
        /// </summary>
        [HttpPost]
        [RequiresDesignerIntegrationRight]
        [Route("{server}/{cluster}/{dataSourceId}")]
        public async Task<ActionResult<RenlarelHttpResponse<List<Company>>>> PostCompanies(string server, string cluster,
            string dataSourceId, [FromBody] List<Company> newCompanyList,
            [FromQuery] bool deleteUnselectedCompanies = true)
        {
            ConnectionCredentials connectionCredentials = GetConnectionCredentials(server, cluster);
            ValidationResult validationResult = await ValidateCompanies(newCompanyList);

            if (validationResult is not null)
            {
                return BadRequest(validationResult);
            }

            if (deleteUnselectedCompanies)
            {
                IReadOnlyCollection<Company> tenants =
                    await _companyService.GetCompaniesOfDataSource(connectionCredentials, dataSourceId);
                // Matching is by CompanyID only. For example, stored A, B, C and body A, C selects
                // B for deletion. All over an empty body is true, so an empty body selects every
                // stored company.
                List<Company> deletedCompanies = tenants.Where(exc =>
                    newCompanyList.All(nc => exc.CompanyID != nc.CompanyID)).ToList();

                foreach (Company tenant in deletedCompanies)
                {
                    // Deletes run one after another, each awaited before the next.
                    await _companyService.DeleteCompany(connectionCredentials, tenant);
                }
            }

            // An empty body stops here after any deletions and is echoed back without posting.
            if (!newCompanyList.Any())
            {
                return RenlarelResponse(newCompanyList);
            }

            // The private overload validates again and sets dataSourceId as the DataSourceID of
            // every company it posts.
            return await PostCompanies(connectionCredentials, newCompanyList, dataSourceId);
        }

        [HttpPost]
        [RequiresDesignerIntegrationRight]
        [Route("{server}/{cluster}")]
        public async Task<ActionResult<RenlarelHttpResponse<Company>>> PostCompany(string server, string cluster,
            [FromBody] Company company)
        {
            // A fresh validator is used for the single company, and IsValid is checked directly
            // because no null-returning helper is involved.
            ValidationResult validationResult = await new CompanyValidator().ValidateAsync(company);

            if (!validationResult.IsValid)
            {
                return BadRequest(validationResult);
            }

            ConnectionCredentials connectionCredentials = GetConnectionCredentials(server, cluster);
            ExecuteSqlCommandResult result = await _companyService.PostCompany(connectionCredentials, company);
            return RenlarelResponse<Company>(result, company);
        }

        [HttpPatch]
        [RequiresDesignerIntegrationRight]
        [Route("{server}/{cluster}")]
        public async Task<ActionResult<List<Company>>> UpdateCompaniesGridData(string server, string cluster,
            List<Company> models)
        {
            // Null CompanyIDResult values become empty strings before validation, so the validator
            // sees strings rather than null.
            List<Company> companies = NormalizeCompanies(models);
            ValidationResult validationResult = await ValidateCompanies(companies);

            if (validationResult is not null)
            {
                return BadRequest(validationResult);
            }

            ConnectionCredentials connectionCredentials = GetConnectionCredentials(server, cluster);
            // No target data source is passed, so each company is posted with the DataSourceID it
            // already carries.
            return await UpdateCompanies(connectionCredentials, companies);
        }

        [HttpPatch]
        [RequiresDesignerIntegrationRight]
        [Route("{server}/{cluster}/companies/delete")]
        public async Task<ActionResult<RenlarelHttpResponse>> DeleteCompanies(string server, string cluster,
            [FromBody] Company[] companies)
        {
            ConnectionCredentials connectionCredentials = GetConnectionCredentials(server, cluster);

            // Companies are deleted one by one in body order; the endpoint answers 204 once every
            // call has completed.
            foreach (Company company in companies)
            {
                ExecuteSqlCommandResult result = await _companyService.DeleteCompany(connectionCredentials, company);
            }

            return NoContent();
        }

        [HttpGet]
        [RequiresDesignerIntegrationRight]
        [Route("{server}/{cluster}")]
        public async Task<ActionResult<RenlarelHttpResponse<List<Company>>>> GetAllCompanies(string server, string cluster)
        {
            ConnectionCredentials connectionCredentials = GetConnectionCredentials(server, cluster);
            IReadOnlyCollection<Company> companies = await _companyService.GetAllCompanies(connectionCredentials);
            // The collection is copied to a List to match the response type used by
            // RenlarelResponse.
            return RenlarelResponse(companies.ToList());
        }

        /// <summary>
        /// Uses the same route template as the bulk POST and is told apart by the HTTP verb. The
        /// collection is returned without the RenlarelHttpResponse wrapper.
        /// </summary>
        [HttpGet]
        [RequiresDesignerIntegrationRight]
        [Route("{server}/{cluster}/{dataSourceId}")]
        public async Task<IReadOnlyCollection<Company>> GetCompaniesOfDataSource(string server, string cluster,
            string dataSourceId)
        {
            ConnectionCredentials connectionCredentials = GetConnectionCredentials(server, cluster);
            IReadOnlyCollection<Company> companies =
                await _companyService.GetCompaniesOfDataSource(connectionCredentials, dataSourceId);
            return companies;
        }

        /// <summary>
        /// Validates again even when the public endpoint has already done so, then returns the
        /// per-company command results together with the companies.
        /// </summary>
        private async Task<ActionResult<RenlarelHttpResponse<List<Company>>>> PostCompanies(
            ConnectionCredentials connectionCredentials, List<Company> companies,
            string targetDataSourceID = null)
        {
            ValidationResult validationResult = await ValidateCompanies(companies);

            if (validationResult is not null)
            {
                return BadRequest(validationResult);
            }

            IReadOnlyCollection<ExecuteSqlCommandResult> executionResults =
                await PostCompaniesBase(connectionCredentials, companies, targetDataSourceID);
            return RenlarelResponse<List<Company>>(executionResults, companies);
        }

        private async Task<ActionResult<List<Company>>> UpdateCompanies(ConnectionCredentials connectionCredentials,
            List<Company> companies, string targetDataSourceID = null)
        {
            ValidationResult validationResult = await ValidateCompanies(companies);

            if (validationResult is not null)
            {
                return BadRequest(validationResult);
            }

            // The command results are discarded, and 200 with the companies follows once every
            // post has completed.
            await PostCompaniesBase(connectionCredentials, companies, targetDataSourceID);
            return Ok(companies);
        }

        /// <summary>
        /// Companies with a null or empty CompanyID are skipped, so the result list can be shorter
        /// than the input; three companies with one blank ID give two results. Setting DataSourceID
        /// changes the caller's objects, so the list returned to the client shows the target data
        /// source.
        /// </summary>
        private async Task<IReadOnlyCollection<ExecuteSqlCommandResult>> PostCompaniesBase(
            ConnectionCredentials connectionCredentials,
            List<Company> companies, string targetDataSourceID = null)
        {
            List<ExecuteSqlCommandResult> executionResults = new List<ExecuteSqlCommandResult>();

            foreach (Company company in companies.Where(company => !string.IsNullOrEmpty(company.CompanyID)))
            {
                if (!string.IsNullOrEmpty(targetDataSourceID))
                {
                    company.DataSourceID = targetDataSourceID;
                }

                executionResults.Add(await _companyService.PostCompany(connectionCredentials, company));
            }

            return executionResults;
        }

        /// <summary>
        /// Each company is checked with a new CompanyValidator in list order, and the result of the
        /// first failure is returned. An empty list, or a list with no failures, gives null.
        /// </summary>
        private async Task<ValidationResult> ValidateCompanies(List<Company> companies)
        {
            foreach (Company company in companies)
            {
                ValidationResult validationResult = await new CompanyValidator().ValidateAsync(company);

                if (!validationResult.IsValid)
                {
                    return validationResult;
                }
            }

            return null;
        }

        /// <summary>
        /// Changes the given objects in place and returns the same list instance.
        /// </summary>
        private List<Company> NormalizeCompanies(List<Company> companies)
        {
            foreach (Company company in companies)
            {
                company.CompanyIDResult ??= string.Empty;
            }

            return companies;
        }
    }
}
