using Microsoft.AspNetCore.Mvc;
using RENLAREL.Controllers;
using RENLAREL.Models;
using RENLAREL.Models.Controllers;
using RENLAREL.Models.Integration.Companies;
using RENLAREL.Services;
using RENLAREL.Services.Integration.Companies;
using Xunit;
using static RENLAREL.Tests.StandInApp;

namespace RENLAREL.Tests;

/// <summary>
/// The data layer against the app's own database, served by the SQL Server stand-in.
/// </summary>
public class DatabaseTests : IClassFixture<SqlServerStandIn>
{
    private sealed class ProbeController : RENLARELController
    {
        public ProbeController() : base(new ResponseService()) { }

        public ActionResult<RenlarelHttpResponse> Answer(ExecuteSqlCommandResult result) => RenlarelResponse(result);
    }

    private readonly CompanyService companies;

    public DatabaseTests(SqlServerStandIn database)
    {
        this.companies = new CompanyService(new ClusterConnector(new MsSqlService(), database.Configuration));
    }

    [Fact]
    public async Task CompanyIsSavedAndReadBack()
    {
        var saved = await this.companies.PostCompany(Credentials, new Company { DataSourceID = "DS1", CompanyID = "1000", CompanyName = "Werk Nord", FinancialYearBegin = 4 });

        var company = await this.companies.GetCompany(Credentials, "DS1", "1000");

        Assert.Equal(200, saved.StatusCode);
        Assert.Equal("Werk Nord", company.CompanyName);
        Assert.Equal(4, company.FinancialYearBegin);
    }

    [Fact]
    public async Task DeletingAMissingCompanyAnswersNotFound()
    {
        var result = await this.companies.DeleteCompany(Credentials, new Company { DataSourceID = "DS1", CompanyID = "none" });

        var http = Assert.IsAssignableFrom<ObjectResult>(new ProbeController().Answer(result).Result);
        Assert.Equal(404, http.StatusCode);
    }
}
