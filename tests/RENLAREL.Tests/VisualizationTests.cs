using System.Data.Common;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RENLAREL.Tests;

/// <summary>
/// The report designer and the dashboards through the web app, kept in the cluster database served by the SQL Server stand-in.
/// </summary>
public class VisualizationTests : IClassFixture<SqlServerStandIn>, IDisposable
{
    private const string User = @"DOMAIN\designer";
    private const string Cluster = SqlServerStandIn.Server + "/" + SqlServerStandIn.Cluster;

    private readonly StandInApp app;
    private readonly HttpClient client;

    public VisualizationTests(SqlServerStandIn database)
    {
        database.Execute($"INSERT OR IGNORE INTO system.[User] (UserName, IsDatabaseAdmin) VALUES (N'{User}', 0);");
        this.app = new StandInApp(database);
        this.client = this.app.Client(User);
    }

    public void Dispose() => this.app.Dispose();

    private static StringContent Xml(string layout) => new(layout, Encoding.UTF8, "application/xml");

    [Fact]
    public async Task ReportDesignerSavesAndReopensReportsInTheClusterDatabase()
    {
        const string designer = $"api/ReportDesigner/{Cluster}/DXXRD?action=";
        const string sales = "<XtraReportsLayoutSerializer Name=\"Sales\"><Bands /></XtraReportsLayoutSerializer>";
        const string salesCopy = "<XtraReportsLayoutSerializer Name=\"Sales copy\" />";
        const string salesChanged = "<XtraReportsLayoutSerializer Name=\"Sales\"><Bands><DetailBand /></Bands></XtraReportsLayoutSerializer>";

        var empty = await this.client.GetStringAsync(designer + "list");
        var saved = await this.client.PostAsync(designer + "save&url=Sales", Xml(sales));
        var newUrl = await (await this.client.PostAsync(designer + "saveNew&url=Sales%20copy", Xml(salesCopy))).Content.ReadAsStringAsync();
        var opened = await this.client.GetStringAsync(designer + "open&url=Sales");
        await this.client.PostAsync(designer + "save&url=Sales", Xml(salesChanged));
        var list = JObject.Parse(await this.client.GetStringAsync(designer + "list"));

        Assert.Equal("{}", empty);
        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
        Assert.Equal("Sales copy", newUrl);
        Assert.Equal(sales, opened);
        Assert.Equal(new[] { "Sales", "Sales copy" }, list.Properties().Select(p => p.Name));
        Assert.Equal(salesChanged, await this.client.GetStringAsync(designer + "open&url=Sales"));
        Assert.Equal(salesCopy, await this.client.GetStringAsync(designer + "open&url=Sales%20copy"));
    }

    [Fact]
    public async Task DashboardsAreAddedSavedAndReloadedAndConnectToTheClusterDatabaseAsTheUser()
    {
        const string dashboards = $"api/Dashboard/{Cluster}/dashboards";
        var layout = XDocument.Parse("<Dashboard><Title Text=\"Sales\" /></Dashboard>");
        var changed = XDocument.Parse("<Dashboard><Title Text=\"Sales by region\" /><Items /></Dashboard>");

        var anonymous = await this.app.Client().GetAsync(dashboards);
        var id = await (await this.client.PostAsync(dashboards + "?name=Sales", Xml(layout.ToString()))).Content.ReadAsStringAsync();
        var saved = await this.client.PutAsync($"{dashboards}/{id}", Xml(changed.ToString()));
        var list = JArray.Parse(await this.client.GetStringAsync(dashboards));
        var reloaded = XDocument.Parse(await this.client.GetStringAsync($"{dashboards}/{id}"));
        var connection = JObject.Parse(await this.client.GetStringAsync($"api/Dashboard/{Cluster}/connections/Database"));

        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
        Assert.Equal(new[] { $"{id} Sales" }, list.Select(d => $"{d["id"]} {d["name"]}"));
        Assert.True(XNode.DeepEquals(changed, reloaded), reloaded.ToString());
        var connectionString = new DbConnectionStringBuilder { ConnectionString = (string)connection["connectionParameters"]["connectionString"] };
        Assert.Equal(SqlServerStandIn.Cluster, connectionString["Database"]);
        Assert.Equal(User, (string)connection["parameters"]["LoggedUser"]);
    }
}
