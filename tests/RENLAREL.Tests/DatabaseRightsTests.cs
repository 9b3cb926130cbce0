using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RENLAREL.Extensions;
using RENLAREL.Services;
using Xunit;
using static RENLAREL.Tests.StandInApp;

namespace RENLAREL.Tests;

/// <summary>
/// What the app's database answers for the signed-in user, through the web app over the SQL Server stand-in: the planning
/// objects a user may see and his right on them, PowerLoad of what he may write, the database test's user check, and
/// what the database keeps for values a caller leaves out.
/// </summary>
public class DatabaseRightsTests : IClassFixture<SqlServerStandIn>, IDisposable
{
    private const string Admin = @"DOMAIN\boss";
    private const string Cluster = SqlServerStandIn.Server + "/" + SqlServerStandIn.Cluster;

    /// <summary>
    /// The app over the stand-in, where Windows sign-in tells of <see cref="Admin"/>: a member of the local Administrators group.
    /// </summary>
    private sealed class App(SqlServerStandIn database)
        : StandInApp(database, new Dictionary<string, string> { ["WindowsSignIn:LocalAdministrators:0"] = Admin });

    private readonly SqlServerStandIn database;
    private readonly App app;
    private readonly ClusterConnector connector;

    public DatabaseRightsTests(SqlServerStandIn database)
    {
        this.database = database;
        this.app = new App(database);
        this.connector = new ClusterConnector(new MsSqlService(), database.Configuration);
        database.Execute($"INSERT OR IGNORE INTO system.[User] (UserName, IsDatabaseAdmin) VALUES (N'{Admin}', 1), ('writer', 0), ('reader', 0), ('nobody', 0);");
    }

    public void Dispose() => this.app.Dispose();

    /// <summary>
    /// A product of time type YH with the value series VS1 (2 in 2025) and VS2 (the given formula); with a time ID 2025 unless none is wanted.
    /// </summary>
    private async Task Product(string factory, string productLine, string product, string formula = "", bool timeId = true)
    {
        await this.connector.ExecuteAsync(Credentials, "sx_pf_POST_Factory", new { FactoryID = factory });
        await this.connector.ExecuteAsync(Credentials, "sx_pf_POST_ProductLine", new { FactoryID = factory, ProductLineID = productLine });
        await this.connector.ExecuteAsync(Credentials, "sx_pf_POST_Product", new { FactoryID = factory, ProductLineID = productLine, ProductID = product, TimeType = "YH", NameShort = product });
        foreach (var (id, no) in new[] { ("VS1", 1), ("VS2", 2) })
        {
            await this.connector.ExecuteAsync(Credentials, "sx_pf_POST_ValueSerie", new
            {
                FactoryID = factory, ProductLineID = productLine, ProductID = product, ValueSeriesID = id, ValueSeriesNo = no,
                NameShort = id, NameLong = id, IsNumeric = 1, VisibilityLevel = 1, ValueSource = "Input", ValueListID = "", ValueFormatID = "", Scale = 1
            });
        }

        if (!timeId)
            return;
        await this.connector.ExecuteAsync(Credentials, "sx_pf_POST_TimeID", new { FactoryID = factory, ProductLineID = productLine, ProductID = product, TimeID = 20250101, FormatID = "" });
        await this.connector.ExecuteAsync(Credentials, "sx_pf_POST_ProductDataTableValues", new
        {
            Factory = factory, ProductLine = productLine, Product = product, Strategy = 0,
            ValueSeries = $"[('VS1',20250101,'','2','','')],[('VS2',20250101,'{formula}','0','','')]"
        });
    }

    private async Task<double> FormulaValue(string factory, string productLine, string product)
    {
        var values = await this.connector.GetDyn(Credentials, "sx_pf_GET_ProductDataTableValues", new { FactoryID = factory, ProductLineID = productLine, ProductID = product }).ToData();
        return Convert.ToDouble(values.Single(v => (string)v["ValueSeriesID"] == "VS2")["ValueInt"]);
    }

    [Fact]
    public async Task PowerLoadOfAFactoryAndOfTheClusterRecalculatesTheProductsTheUserMayWrite()
    {
        // VS1 in 2025 is row 19, column R of the horizontal sheet
        await this.Product("PW", "PW1", "P1", "=R19*3+1");
        await this.Product("PW", "PW2", "P2", "=R19+1");
        await this.Product("PR", "PR1", "P3", "=R19*2");
        this.database.Execute("INSERT INTO system.UserRight VALUES ('writer', 'PW', '', 'Write'), ('writer', 'PR', '', 'Read');" +
            "INSERT INTO system.Setting (SettingID, DataTypeCODE, ValueInt) VALUES ('SidebarPreferencesPowerload', 'INT', 1);");
        var client = this.app.Client("writer");

        var factory = await client.GetStringAsync($"PowerLoader/{Cluster}/PW");
        var recalculated = (await this.FormulaValue("PW", "PW1", "P1"), await this.FormulaValue("PW", "PW2", "P2"));
        var cluster = await client.GetStringAsync($"PowerLoader/{Cluster}");

        Assert.Contains("Factory: 'PW' has been recalculated (ProductLines: 2 recalculated, 0 skipped).", factory);
        Assert.Equal((7.0, 3.0), recalculated);
        Assert.Contains($"Cluster: '{SqlServerStandIn.Cluster}' has been recalculated (Factories: 1 recalculated, 1 skipped).", cluster);
        Assert.Equal(0.0, await this.FormulaValue("PR", "PR1", "P3"));
    }

    [Fact]
    public async Task PlanningReadsGiveTheUsersRightAndLeaveOutWhatHeHasNoRightOn()
    {
        await this.Product("RF1", "RL1", "RP1");
        await this.Product("RF2", "RL2", "RP2");
        this.database.Execute("INSERT INTO system.UserRight VALUES ('reader', 'RF2', '', 'Read');");
        string Node(JToken node) => $"{node["id"]} {node["right"]}";
        async Task<string[]> FactoriesOverApiV6(string user)
        {
            var answer = await this.app.Client(user).PostAsync("api/v6", new StringContent($"{SqlServerStandIn.Server}\u001e{SqlServerStandIn.Cluster}\u001esx_pf_GET_Factories"));
            var fields = (await answer.Content.ReadAsStringAsync()).TrimStart('\uFEFF').Split('\u001e');
            var columns = int.Parse(fields[0]);
            return fields.Skip(1 + 3 * columns).SkipLast(2).Chunk(columns).Select(row => $"{row[0]} {row[^1]}").ToArray();
        }

        var factory = JObject.Parse(await this.app.Client("reader").GetStringAsync($"api/Cluster/{Cluster}/factories/RF2"));
        var tree = JObject.Parse(await this.app.Client("reader").GetStringAsync($"api/TreeView/{Cluster}/planning"));
        var hidden = JObject.Parse(await this.app.Client("nobody").GetStringAsync($"api/TreeView/{Cluster}/planning"));

        Assert.Equal("RF2 Read", $"{factory["data"]["factoryID"]} {factory["data"]["right"]}");
        Assert.Equal(new[] { "RF2 Read" }, tree["items"].Select(Node));
        Assert.Equal(new[] { "RL2 Read" }, tree["items"][0]["items"].Select(Node));
        Assert.Equal(new[] { "RP2 Read" }, tree["items"][0]["items"][0]["items"].Select(Node));
        Assert.Empty(hidden["items"]);
        Assert.Equal(new[] { "RF2 Read" }, await FactoriesOverApiV6("reader"));
        Assert.Empty(await FactoriesOverApiV6("nobody"));
    }

    [Fact]
    public async Task DatabaseTestFindsOnlyUsersTheDatabaseHolds()
    {
        var server = new { ConnectionString = this.database.Configuration[$"AppConfiguration:CoreSettings:DatabaseServers:{SqlServerStandIn.Server}:ConnectionString"], RegisteredDatabases = new[] { new { Name = SqlServerStandIn.Cluster } } };

        var response = await this.app.Client(Admin).PostAsync($"api/Configuration/connection/{SqlServerStandIn.Server}/databases", Json(new { DatabaseServer = server, Users = new[] { "reader", "stranger" } }));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var results = JArray.Parse(await response.Content.ReadAsStringAsync());
        Assert.Equal(new[] { "reader True", "stranger False", "RENLARELService True" }, results.Select(r => $"{r["userName"]} {r["userExists"]["isSuccessful"]}"));
        Assert.Equal("User does not exist in the database", (string)results[1]["userExists"]["errorMessage"]);
    }

    [Fact]
    public async Task ActionSavedWithoutAConditionIsListedWithAnEmptyOne()
    {
        var client = this.app.Client(Admin);

        var posted = await client.PostAsync($"api/Action/{Cluster}", Json(new { Name = "Refresh", ActionSQL = "SELECT 1" }));
        var actions = await client.GetAsync($"api/Action/{Cluster}");

        Assert.Equal(HttpStatusCode.OK, posted.StatusCode);
        Assert.Equal(HttpStatusCode.OK, actions.StatusCode);
        var action = JObject.Parse(await actions.Content.ReadAsStringAsync())["data"].Single(a => (string)a["name"] == "Refresh");
        Assert.Equal("", (string)action["condition"]);
    }

    [Fact]
    public async Task ActionAndItsListTakeTheSelectedRowAndTheSearchStringAsTheyAre()
    {
        await this.connector.ExecuteAsync(Credentials, "sx_pf_POST_Factory", new { FactoryID = "AF" });
        var client = this.app.Client(Admin);
        var posted = await client.PostAsync($"api/Action/{Cluster}", Json(new
        {
            Name = "Rename",
            Active = true,
            ActionSQL = "UPDATE planning.Factory SET NameLong = '{NAME}' WHERE FactoryID = {LIST_ID}",
            ListSQL = "SELECT FactoryID FROM planning.Factory WHERE NameLong LIKE '%{SEARCHSTRING}%'"
        }));
        var actionId = (string)JObject.Parse(await posted.Content.ReadAsStringAsync())["data"];
        var context = new { Level = "Cluster", Area = "Planning", PlanningContext = new { }, ActionMetadataContext = new { SearchString = "O'B" } };

        var executed = await client.PostAsync($"api/Action/{Cluster}/action-sql/execute",
            Json(new { ActionId = actionId, ContextPayload = context, Data = new { NAME = "O'Brien", ID = "AF" } }));
        var listed = await client.PostAsync($"api/Action/{Cluster}/list-sql/execute", Json(new { ActionId = actionId, ContextPayload = context }));

        Assert.Equal(HttpStatusCode.OK, executed.StatusCode);
        Assert.Equal(HttpStatusCode.OK, listed.StatusCode);
        Assert.Equal("AF", (string)JObject.Parse(await listed.Content.ReadAsStringAsync())["data"].Single()["FactoryID"]);
    }

    [Fact]
    public async Task FactoryGridWithARowThatCannotBeSavedAnswersItsError()
    {
        var response = await this.app.Client(Admin).PatchAsync($"api/Cluster/{Cluster}/factories/grid",
            Json(new[] { new { FactoryID = "GF", NameShort = "Grid" }, new { FactoryID = "", NameShort = "No ID" } }));

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }

    [Fact]
    public async Task TimeIdAddedWithoutAFormatGivesAProductDataTable()
    {
        await this.Product("TF", "TL", "TP", timeId: false);
        var client = this.app.Client(Admin);

        var posted = await client.PostAsync($"api/Product/{Cluster}/TF/TL/TP/timeid", Json(new[] { new { FactoryID = "TF", ProductLineID = "TL", ProductID = "TP", TimeID = 20250101 } }));
        var pdt = await client.GetAsync($"api/Product/{Cluster}/TF/TL/TP/pdt/en-US");

        Assert.Equal(HttpStatusCode.OK, posted.StatusCode);
        Assert.Equal(HttpStatusCode.OK, pdt.StatusCode);
        Assert.Equal(new[] { "VS1", "VS2" }, JObject.Parse(await pdt.Content.ReadAsStringAsync())["data"]["valueSeries"].Select(vs => (string)vs["valueSeriesID"]));
    }
}
