using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using RENLAREL.Models.Integration.DataSources;
using RENLAREL.Models.Integration.Sap;
using RENLAREL.Models.Integration.StepDetails;
using RENLAREL.Models.Users;
using RENLAREL.Services;
using RENLAREL.Services.Integration.DataSources;
using Xunit;
using static RENLAREL.Tests.StandInApp;

namespace RENLAREL.Tests;

/// <summary>
/// The SAP jobs of the web app, with the app's database on the SQL Server stand-in and the SAP stand-in's native
/// libraries beside the app: no ERPConnect key ships, so they stop at ERPConnect's licence check in R3Connection.Open.
/// </summary>
public class SapTests : IClassFixture<SqlServerStandIn>, IDisposable
{
    private const string LicenceMessage = "License has expired. Please check your license key or contact support.";

    private readonly StandInApp app;

    public SapTests(SqlServerStandIn database)
    {
        this.app = new StandInApp(database);
    }

    public void Dispose()
    {
        this.app.Dispose();
    }

    private static Task PostSapDataSource(IServiceProvider services) => services.GetRequiredService<IDataSourceService>().PostDataSource(Credentials,
        new SapDirectDataSource { DataSourceID = "SAP1", DataSourceName = "NPL", Host = "sap01", Instance = "00", Client = "800", Username = "ALICE", Password = "secret" });

    [Fact]
    public async Task SapStepFailsWithTheLicenceMessage()
    {
        using (var scope = this.app.Services.CreateScope())
        {
            await PostSapDataSource(scope.ServiceProvider);
        }

        var details = new SapStepDetails { DataSourceID = "SAP1", SourceTable = "T001", TargetTable = "dbo.T001", SapExtractionTable = new SapExtractionTable() };
        details.SapExtractionTable.Fields.Add(new SapExtractionTableField { Name = "BUKRS" });

        var (status, log) = await this.app.RunStep(details, "T001");

        Assert.Equal("Error", status);
        Assert.Contains(log, entry => entry.LogLevelCODE == "ERROR" && entry.LogMessage == LicenceMessage && entry.StatusCODE == "Error");
    }

    [Fact]
    public async Task ErpConnectLicenceIsReportedMissing()
    {
        var response = await this.app.Client("anna").GetAsync("api/ExternalLicenses/wellanoERPConnect/check");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("false", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task SapTablesAnswerTheLicenceMessageAsBadRequest()
    {
        using (var scope = this.app.Services.CreateScope())
        {
            await PostSapDataSource(scope.ServiceProvider);
            await scope.ServiceProvider.GetRequiredService<IUserService>().UpdateUser(Credentials, new User { UserName = "designer", IntegrationRights = "DESIGNER" });
        }

        var response = await this.app.Client("designer").GetAsync($"api/Sap/{SqlServerStandIn.Server}/{SqlServerStandIn.Cluster}/SAP1/tables");

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains(LicenceMessage, await response.Content.ReadAsStringAsync());
    }
}
