using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RENLAREL.Exceptions;
using RENLAREL.Models;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails;
using RENLAREL.Models.Modules;
using RENLAREL.Services;
using RENLAREL.Services.Integration.Pipelines;
using RENLAREL.Services.Integration.Pipelines.PipelineHandler;
using Xunit;

namespace RENLAREL.Tests;

/// <summary>
/// The steps and services that reach the Pentaho Carte server and the Content Server, each against its stand-in
/// (stubs/Carte, stubs/ContentServer) on 127.0.0.1, and the Agent step, with the app's database on the SQL Server stand-in.
/// </summary>
public class CarteContentServerTests : IClassFixture<CarteContentServerTests.StandIns>, IDisposable
{
    private static readonly ConnectionCredentials Credentials = new()
    {
        ServerName = SqlServerStandIn.Server,
        ClusterName = SqlServerStandIn.Cluster,
        Username = "anna"
    };

    /// <summary>
    /// The database, Carte and Content Server stand-ins, and a program data folder holding the shared skeleton job.
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        private readonly List<Process> processes = new();

        /// <summary>The repository's root folder.</summary>
        private static string Root { get; } = FindRoot(AppContext.BaseDirectory);

        private static string FindRoot(string folder) => File.Exists(Path.Combine(folder, "RENLAREL.sln")) ? folder : FindRoot(Path.GetDirectoryName(folder));

        public StandIns()
        {
            this.CarteUrl = this.Start("Carte", "--run-seconds", "3");
            this.ContentServerUrl = this.Start("ContentServer");
            Directory.CreateDirectory(Path.Combine(this.ProgramData, "Shared", "Repository", "Integration"));
            File.Copy(Path.Combine(Root, "002_RENLAREL", "Repository", "Integration", "Skeleton.kjb"),
                Path.Combine(this.ProgramData, "Shared", "Repository", "Integration", "Skeleton.kjb"));
        }

        public SqlServerStandIn Database { get; } = new();
        public string CarteUrl { get; }
        public string ContentServerUrl { get; }
        public string ProgramData { get; } = Path.Combine(Path.GetTempPath(), "renlarel-carte-" + Guid.NewGuid().ToString("N"));

        /// <summary>Starts a stand-in server of stubs/ on a free loopback port; returns its URL.</summary>
        private string Start(string name, params string[] arguments)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var start = new ProcessStartInfo("dotnet") { ArgumentList = { Directory.GetFiles(Path.Combine(Root, "stubs", name, "bin"), name + ".dll", SearchOption.AllDirectories).First(), "--port", port.ToString() } };
            arguments.ToList().ForEach(start.ArgumentList.Add);
            this.processes.Add(Process.Start(start));
            for (var i = 0; i < 100; i++)
            {
                try
                {
                    using var client = new TcpClient("127.0.0.1", port);
                    break;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            return $"http://127.0.0.1:{port}";
        }

        public void Dispose()
        {
            this.processes.ForEach(process => process.Kill());
            this.Database.Dispose();
            Directory.Delete(this.ProgramData, true);
        }
    }

    /// <summary>
    /// The app with its own appsettings.json, pointed at the stand-ins, with its program data in a folder of its own.
    /// </summary>
    private sealed class App(StandIns standIns) : WebApplicationFactory<Program>
    {
        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.UseEnvironment("Production");
            builder.ConfigureAppConfiguration((context, config) =>
            {
                var settings = new ConfigurationBuilder().AddJsonFile(Path.Combine(context.HostingEnvironment.ContentRootPath, "appsettings.json")).Build()
                    .AsEnumerable().Where(setting => !setting.Key.Contains(":DatabaseServers"));
                config.Sources.Clear();
                config.AddInMemoryCollection(settings);
                config.AddConfiguration(standIns.Database.Configuration);
                config.AddInMemoryCollection(new Dictionary<string, string>
                {
                    ["AppConfiguration:CoreSettings:CarteServiceURL"] = standIns.CarteUrl,
                    ["AppConfiguration:CoreSettings:ContentServerUrl"] = standIns.ContentServerUrl,
                    ["AppConfiguration:CoreSettings:ProgramDataPath"] = standIns.ProgramData,
                    ["AppConfiguration:CoreSettings:FileSystemAccessEnabled"] = "true"
                });
            });
        }
    }

    private readonly StandIns standIns;
    private readonly App app;

    public CarteContentServerTests(StandIns standIns)
    {
        this.standIns = standIns;
        this.app = new App(standIns);
    }

    public void Dispose()
    {
        this.app.Dispose();
    }

    /// <summary>
    /// Runs a pipeline of one step through the app's pipeline handler; returns its status and its step log, once the log holds
    /// the awaited message (a procedure's messages are written to the log as they come, while the run goes on).
    /// </summary>
    private async Task<(string Status, List<PipelineStepLog> Log)> RunStep(string name, IStepDetails details, string awaitedMessage)
    {
        using var scope = this.app.Services.CreateScope();
        var services = scope.ServiceProvider;
        var pipelineID = (await services.GetRequiredService<IPipelineService>().PostPipeline(Credentials, new Pipeline { PipelineName = name }))
            .Output[SqlCommandOutputParams.OutputID];
        await services.GetRequiredService<IPipelineStepService>().PostPipelineStep(Credentials,
            new PipelineStep { PipelineID = pipelineID, StepName = name, Active = true, StepDetails = details });

        var status = await services.GetRequiredService<PipelineHandler>()
            .RunPipeline(TaskSettings.CreateManualTask(Credentials.ServerName, Credentials.ClusterName, pipelineID, "anna"), new CancellationTokenSource());

        var executionID = (await services.GetRequiredService<IPipelineLogService>().GetAllPipelineLogs(Credentials)).First(l => l.PipelineID == pipelineID).ExecutionID;
        var log = new List<PipelineStepLog>();
        for (var i = 0; i < 100 && !log.Any(entry => entry.LogMessage?.Contains(awaitedMessage) == true); i++)
        {
            await Task.Delay(i == 0 ? 0 : 100);
            log = (await services.GetRequiredService<IPipelineStepLogService>()
                .GetPipelineExecutionStepLogs(Credentials, new GetPipelineStepLogsModel { PipelineID = pipelineID, ExecutionID = executionID })).Data.ToList();
        }
        return (status, log);
    }

    [Fact]
    public async Task PentahoJobIsFollowedFromRunningToFinished()
    {
        var job = Path.Combine(this.standIns.ProgramData, "Sales.kjb");
        File.WriteAllText(job, "<job><name>Sales</name><entries><entry><name>Load sales</name><type>TRANS</type></entry></entries></job>");

        var (status, log) = await this.RunStep("Pentaho sales", new PentahoJobStepDetails { PentahoJobPath = job }, "Job execution finished");

        Assert.Equal("Success", status);
        Assert.Contains(log, entry => entry.LogMessage.Contains("Parameter CUSTOM_JOB = " + job) && !entry.LogMessage.Contains("finished"));
        Assert.Contains(log, entry => entry.LogMessage.Contains("Sales - Starting entry [Load sales]") && entry.LogMessage.EndsWith("Job execution finished"));
    }

    [Fact]
    public async Task PentahoJobWhoseFileIsMissingEndsInError()
    {
        var (status, log) = await this.RunStep("Pentaho missing", new PentahoJobStepDetails { PentahoJobPath = "/nowhere/Missing.kjb" }, "Unable to load");

        Assert.Equal("Error", status);
        Assert.Contains(log, entry => entry.LogMessage.Contains("Unable to load the job from file [/nowhere/Missing.kjb]"));
    }

    [Fact]
    public async Task ModuleOfAnUploadedBackupIsOfferedAndImported()
    {
        using var scope = this.app.Services.CreateScope();
        var modules = scope.ServiceProvider.GetRequiredService<IModuleService>();
        await modules.PostModule(Credentials, new Module { ModuleID = "Budget", ModuleType = "planning", Description = "Budget planning" });
        await modules.PostModuleContent(Credentials, new ModuleContent { ModuleID = "Budget", ContentID = "dbo.tBudget", ContentType = "table", OrderIndex = 1, ContentSQL = "CREATE TABLE dbo.tBudget (Amount INT)" });

        await scope.ServiceProvider.GetRequiredService<IBackupService>().UploadObjectsToContentServer(Credentials, new ExportRenlarelObjects { ExportModules = true });
        await modules.DeleteModule(Credentials, "Budget");
        var offered = (await modules.FetchModulesFromContentServer("en")).Single(module => module.ModuleName == "Budget");
        await modules.ImportModulesFromContentServer(Credentials, new ImportModules { Modules = { offered } }, "en");

        Assert.Equal("Budget planning", offered.ModuleDescription);
        Assert.Equal("planning", (await modules.GetModule(Credentials, "Budget")).Data.ModuleType);
        Assert.Equal("CREATE TABLE dbo.tBudget (Amount INT)", (await modules.GetModuleContent(Credentials, "Budget", "dbo.tBudget")).Data.ContentSQL);
    }

    [Fact]
    public async Task ImportOfAModuleTheContentServerDoesNotHoldFails()
    {
        using var scope = this.app.Services.CreateScope();
        var modules = scope.ServiceProvider.GetRequiredService<IModuleService>();

        var error = await Assert.ThrowsAsync<RenlarelException>(() => modules.ImportModulesFromContentServer(Credentials,
            new ImportModules { Modules = { new() { ModuleVersionKey = 4711, ModuleName = "Gone" } } }, "en"));

        Assert.StartsWith("The Content Server answered 404", error.Message);
    }

    [Fact]
    public async Task AgentStepProvidesItsCompanies()
    {
        this.standIns.Database.Execute("INSERT INTO global.Company (DataSourceID, CompanyID, CompanyName) VALUES ('AG', '1000', 'Werk Nord'), ('AG', '2000', 'Werk Süd');");

        var (status, log) = await this.RunStep("Agent", new AgentStepDetails { ModuleID = "Companies", CompanyKeys = ["AG|1000", "AG|2000"] }, "Company AG|2000");

        Assert.Equal("Success", status);
        Assert.Contains(log, entry => entry.LogMessage == "Company AG|1000 (Werk Nord) provided");
        Assert.Contains(log, entry => entry.LogMessage == "Company AG|2000 (Werk Süd) provided");
    }

    [Fact]
    public async Task AgentStepOfAnUnknownCompanyEndsInError()
    {
        var (status, log) = await this.RunStep("Agent unknown", new AgentStepDetails { ModuleID = "Companies", CompanyKeys = ["AG|9999"] }, "does not exist");

        Assert.Equal("Error", status);
        Assert.Contains(log, entry => entry.LogMessage.Contains("Company AG|9999 does not exist"));
    }
}
