using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RENLAREL.Tests;

/// <summary>
/// The web app through HTTP, against its database served by the SQL Server stand-in, signed in as a database administrator.
/// Answers are camelCase JSON, as the web client reads them. No controller adds factories: the planning test adds its own with SQL.
/// </summary>
// the pipeline queue is one per process, and an app runs whatever is queued: the test classes whose apps queue runs take turns
[Collection("Pipeline queue")]
public class WebDatabaseTests : IClassFixture<WebDatabaseTests.App>
{
    private const string Admin = @"DOMAIN\webadmin";
    private const string Cluster = SqlServerStandIn.Server + "/" + SqlServerStandIn.Cluster;

    /// <summary>
    /// The app with its database servers pointed at the stand-in, whose cluster knows <see cref="Admin"/>.
    /// </summary>
    public sealed class App : StandInApp
    {
        public App() : this(new SqlServerStandIn())
        {
        }

        private App(SqlServerStandIn database) : base(database)
        {
            this.Database = database;
            this.Database.Execute($"INSERT INTO system.[User] (UserName, FullName, IsDatabaseAdmin) VALUES (N'{Admin}', N'Web Admin', 1);");
        }

        public SqlServerStandIn Database { get; }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            this.Database.Dispose();
        }
    }

    private readonly App app;
    private readonly HttpClient client;

    public WebDatabaseTests(App app)
    {
        this.app = app;
        this.client = app.Client(Admin);
    }

    private async Task<(HttpStatusCode Status, JToken Body)> Send(HttpMethod method, string route, object body = null)
    {
        var request = new HttpRequestMessage(method, "api/" + route);
        if (body != null)
            request.Content = StandInApp.Json(body);
        var response = await this.client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        return (response.StatusCode, text.Length == 0 ? null : JToken.Parse(text));
    }

    [Fact]
    public async Task CompanyIsCreatedAndReadBack()
    {
        var (posted, _) = await this.Send(HttpMethod.Post, $"Company/{Cluster}", new { DataSourceID = "WEB", CompanyID = "2000", CompanyName = "Werk Süd" });
        var (status, body) = await this.Send(HttpMethod.Get, $"Company/{Cluster}");

        Assert.Equal(HttpStatusCode.OK, posted);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Contains(body["data"], company => (string)company["companyID"] == "2000" && (string)company["companyName"] == "Werk Süd");
    }

    [Fact]
    public async Task PipelineWithSqlStepRunsAndLogsItsMessages()
    {
        var (_, pipeline) = await this.Send(HttpMethod.Post, $"Pipeline/{Cluster}", new { PipelineID = "", PipelineName = "Web run" });
        var id = (string)pipeline["pipelineID"];
        var step = new { PipelineID = id, StepName = "Mark", Active = true, OrderOfExecution = 1, StepDetails = new { StepTypeCode = "SqlExecution", SqlCommand = "CREATE TABLE WebRun (Note NVARCHAR(20)); INSERT INTO WebRun VALUES ('ran'); PRINT 'web step ran';" } };
        var (stepsPosted, _) = await this.Send(HttpMethod.Post, $"PipelineStep/{Cluster}/{id}", new[] { step });

        var (started, _) = await this.Send(HttpMethod.Patch, $"Pipeline/{Cluster}/{id}/start");
        bool Logged(JToken log) => log?["data"]?.Any(entry => (string)entry["logLevelCODE"] == "INFO" && ((string)entry["logMessage"]).StartsWith("web step ran")) == true;
        JToken run = null, log = null;
        // the step's messages are logged as they come, beside the run's own entries: the run may end before its last message is written
        for (var i = 0; i < 300 && ((string)run?["statusCODE"] is null or "Running" || !Logged(log)); i++)
        {
            await Task.Delay(100);
            run = (await this.Send(HttpMethod.Get, $"PipelineLogTable/{Cluster}?dateFrom=2000-01-01")).Body.FirstOrDefault(e => (string)e["pipelineID"] == id && (string)e["executionID"] != "-1");
            if ((string)run?["statusCODE"] is not (null or "Running"))
                log = (await this.Send(HttpMethod.Get, $"PipelineStepLog/{Cluster}?PipelineID={id}&ExecutionID={run["executionID"]}")).Body;
        }

        Assert.Equal(HttpStatusCode.OK, stepsPosted);
        Assert.Equal(HttpStatusCode.OK, started);
        Assert.Equal("Success", (string)run?["statusCODE"]);
        Assert.True(Logged(log));
    }

    [Fact]
    public async Task ProductLineIsCreatedListedInTheTreeAndDeleted()
    {
        this.app.Database.Execute("INSERT INTO planning.Factory (FactoryID, NameShort) VALUES ('WF', 'Web factory');");
        bool Listed(JToken tree) => tree["items"].Any(f => (string)f["id"] == "WF" && f["items"].Any(l => (string)l["id"] == "WPL"));

        var (created, _) = await this.Send(HttpMethod.Post, $"Factory/{Cluster}/WF/productLines", new { TargetFactoryID = "WF", TargetProductLineID = "WPL", TargetProductLineName = "Web line" });
        var (_, treeAfterCreate) = await this.Send(HttpMethod.Get, $"TreeView/{Cluster}/planning");
        var (deleted, _) = await this.Send(HttpMethod.Delete, $"Factory/{Cluster}/WF/productLines/WPL");
        var (_, treeAfterDelete) = await this.Send(HttpMethod.Get, $"TreeView/{Cluster}/planning");

        Assert.Equal(HttpStatusCode.OK, created);
        Assert.True(Listed(treeAfterCreate));
        Assert.Equal(HttpStatusCode.OK, deleted);
        Assert.False(Listed(treeAfterDelete));
    }

    [Fact]
    public async Task UserPreferenceIsSavedAndReadBack()
    {
        var (saved, _) = await this.Send(HttpMethod.Post, $"UserPreference/{Cluster}", new { ClusterName = "Web cluster", IdInBreadcrumbs = true });
        var (_, preferences) = await this.Send(HttpMethod.Get, $"UserPreference/{Cluster}");

        Assert.Equal(HttpStatusCode.OK, saved);
        Assert.Equal("Web cluster", (string)preferences["clusterName"]);
        Assert.True((bool)preferences["idInBreadcrumbs"]);
    }

    [Fact]
    public async Task ProcedureStatusBecomesTheErrorResponse()
    {
        var (status, body) = await this.Send(HttpMethod.Delete, $"Factory/{Cluster}/WF/productLines/MISSING");

        Assert.Equal(HttpStatusCode.NotFound, status);
        Assert.Equal(404, (int)body["statusCode"]);
    }
}
