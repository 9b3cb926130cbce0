using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using RENLAREL.Exceptions;
using RENLAREL.Models;
using RENLAREL.Models.Integration.StepDetails;
using RENLAREL.Models.Modules;
using RENLAREL.Services;
using Xunit;
using static RENLAREL.Tests.StandInApp;

namespace RENLAREL.Tests;

/// <summary>
/// The steps and services that reach the Pentaho Carte server and the Content Server, each against its stand-in
/// (stubs/Carte, stubs/ContentServer) on 127.0.0.1, and the Agent step, with the app's database on the SQL Server stand-in.
/// </summary>
public class CarteContentServerTests : IClassFixture<CarteContentServerTests.StandIns>, IDisposable
{
    /// <summary>
    /// The database, Carte and Content Server stand-ins, and a program data folder holding the shared skeleton job.
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        private readonly List<Process> processes = new();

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
            var port = FreePort();
            this.processes.Add(StartStub(name, port, arguments));
            return $"http://127.0.0.1:{port}";
        }

        public void Dispose()
        {
            this.processes.ForEach(process => process.Kill());
            this.Database.Dispose();
            Directory.Delete(this.ProgramData, true);
        }
    }

    private readonly StandIns standIns;
    private readonly StandInApp app;

    public CarteContentServerTests(StandIns standIns)
    {
        this.standIns = standIns;
        this.app = new StandInApp(standIns.Database, new Dictionary<string, string>
        {
            ["AppConfiguration:CoreSettings:CarteServiceURL"] = standIns.CarteUrl,
            ["AppConfiguration:CoreSettings:ContentServerUrl"] = standIns.ContentServerUrl,
            ["AppConfiguration:CoreSettings:ProgramDataPath"] = standIns.ProgramData,
            ["AppConfiguration:CoreSettings:FileSystemAccessEnabled"] = "true"
        }, "Production");
    }

    public void Dispose()
    {
        this.app.Dispose();
    }

    [Fact]
    public async Task PentahoJobIsFollowedFromRunningToFinished()
    {
        var job = Path.Combine(this.standIns.ProgramData, "Sales.kjb");
        File.WriteAllText(job, "<job><name>Sales</name><entries><entry><name>Load sales</name><type>TRANS</type></entry></entries></job>");

        var (status, log) = await this.app.RunStep(new PentahoJobStepDetails { PentahoJobPath = job }, "Pentaho sales", awaitedMessage: "Job execution finished");

        Assert.Equal("Success", status);
        Assert.Contains(log, entry => entry.LogMessage.Contains("Parameter CUSTOM_JOB = " + job) && !entry.LogMessage.Contains("finished"));
        Assert.Contains(log, entry => entry.LogMessage.Contains("Sales - Starting entry [Load sales]") && entry.LogMessage.EndsWith("Job execution finished"));
    }

    [Fact]
    public async Task PentahoJobWhoseFileIsMissingEndsInError()
    {
        var (status, log) = await this.app.RunStep(new PentahoJobStepDetails { PentahoJobPath = "/nowhere/Missing.kjb" }, "Pentaho missing", awaitedMessage: "Unable to load");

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

        var (status, log) = await this.app.RunStep(new AgentStepDetails { ModuleID = "Companies", CompanyKeys = ["AG|1000", "AG|2000"] }, "Agent", awaitedMessage: "Company AG|2000");

        Assert.Equal("Success", status);
        Assert.Contains(log, entry => entry.LogMessage == "Company AG|1000 (Werk Nord) provided");
        Assert.Contains(log, entry => entry.LogMessage == "Company AG|2000 (Werk Süd) provided");
    }

    [Fact]
    public async Task AgentStepOfAnUnknownCompanyEndsInError()
    {
        var (status, log) = await this.app.RunStep(new AgentStepDetails { ModuleID = "Companies", CompanyKeys = ["AG|9999"] }, "Agent unknown", awaitedMessage: "does not exist");

        Assert.Equal("Error", status);
        Assert.Contains(log, entry => entry.LogMessage.Contains("Company AG|9999 does not exist"));
    }
}
