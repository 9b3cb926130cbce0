using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using RENLAREL.Models.AppConfiguration;
using RENLAREL.Services;
using Xunit;

namespace RENLAREL.Tests;

/// <summary>
/// The web app as <see cref="Program"/> builds it: the ping, the sign-in in front of the rights policies, and the hubs.
/// </summary>
public class StartTests : IClassFixture<StartTests.App>
{
    /// <summary>
    /// The app with its own appsettings.json, less the database servers (the schedulers then reach no SQL Server); the sign-in
    /// stand-in counts "admin" among the local Administrators.
    /// </summary>
    public class App() : StandInApp(null, new Dictionary<string, string> { ["WindowsSignIn:LocalAdministrators:0"] = "admin" });

    private readonly App app;

    public StartTests(App app)
    {
        this.app = app;
    }

    [Fact]
    public async Task PingAnswersAnonymously()
    {
        var response = await this.app.Client().GetAsync("api/ping");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
    }

    [Fact]
    public void ServiceArgumentsBecomeCoreSettings()
    {
        var programData = Path.Combine(Path.GetTempPath(), "renlarel-start-test");
        using var host = Program.CreateHostBuilder(["--serviceName=RENLAREL-TEST", "--programDataPath=" + programData]).Build();

        var settings = host.Services.GetRequiredService<IOptions<CoreSettings>>().Value;

        Assert.Equal("RENLAREL-TEST", settings.ServiceName);
        Assert.Equal(programData, settings.ProgramDataPath);
    }

    [Fact]
    public void StagingFolderLiesInTheClustersProgramDataFolder()
    {
        var programData = Directory.CreateTempSubdirectory("renlarel-start-test").FullName;
        using var host = Program.CreateHostBuilder(["--serviceName=RENLAREL-TEST", "--programDataPath=" + programData]).Build();
        using var scope = host.Services.CreateScope();

        var path = scope.ServiceProvider.GetRequiredService<IProgramDataService>().GetStagingPath("LOCAL", "RENLAREL");

        Assert.Equal(Path.Combine(programData, "LOCAL", "RENLAREL", "Staging"), path);
        Assert.True(Directory.Exists(path));
    }

    [Theory]
    [InlineData(null, HttpStatusCode.Unauthorized)]
    [InlineData("anna", HttpStatusCode.Forbidden)]
    [InlineData("admin", HttpStatusCode.OK)]
    public async Task ApplicationAdministratorRightDecidesOverTheSignedInUser(string user, HttpStatusCode expected)
    {
        var response = await this.app.Client(user).GetAsync("api/applicationlog");

        Assert.Equal(expected, response.StatusCode);
    }

    [Theory]
    [InlineData("maintenancehub")]
    [InlineData("pdthub")]
    [InlineData("pipelineloghub")]
    public async Task HubsNegotiate(string hub)
    {
        var response = await this.app.Client("anna").PostAsync(hub + "/negotiate?negotiateVersion=1", null);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("connectionToken", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task WaitForAPipelineLogClientLastsUntilOneIsInTheGroup()
    {
        var left = await this.PipelineLogHub();
        await left.InvokeAsync("AddToPipelineLogGroup", "S1", "C1");
        await left.DisposeAsync();
        await Task.Delay(1000);
        await using var waiting = await this.PipelineLogHub();

        var wait = waiting.InvokeAsync("WaitForClientConnection", "S1/C1");
        await Task.Delay(1000);
        Assert.False(wait.IsCompleted);

        await using var joined = await this.PipelineLogHub();
        await joined.InvokeAsync("AddToPipelineLogGroup", "S1", "C1");
        await wait.WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>A connection to the pipeline log hub, signed in as "anna".</summary>
    private async Task<HubConnection> PipelineLogHub()
    {
        var connection = new HubConnectionBuilder().WithUrl(new Uri(this.app.Server.BaseAddress, "pipelineloghub"), options =>
        {
            options.Transports = HttpTransportType.LongPolling;
            options.HttpMessageHandlerFactory = _ => this.app.Server.CreateHandler();
            options.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("anna:x"));
        }).Build();
        await connection.StartAsync();
        return connection;
    }
}
