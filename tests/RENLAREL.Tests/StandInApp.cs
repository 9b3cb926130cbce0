using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using RENLAREL.Models;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails;
using RENLAREL.Services;
using RENLAREL.Services.Integration.Pipelines;
using RENLAREL.Services.Integration.Pipelines.PipelineHandler;

namespace RENLAREL.Tests;

/// <summary>
/// The app with its own appsettings.json less its database servers, then those of the SQL Server stand-in (if one is given),
/// the given settings and environment; and what the tests share: the user, the repository's root and the start of stand-ins.
/// </summary>
public class StandInApp(SqlServerStandIn database, Dictionary<string, string> settings = null, string environment = null) : WebApplicationFactory<Program>
{
    /// <summary>The user the tests act as, in the stand-in's cluster.</summary>
    public static readonly ConnectionCredentials Credentials = new()
    {
        ServerName = SqlServerStandIn.Server,
        ClusterName = SqlServerStandIn.Cluster,
        Username = "anna"
    };

    /// <summary>The repository's root folder.</summary>
    public static string Root { get; } = FindRoot(AppContext.BaseDirectory);

    private static string FindRoot(string folder) => File.Exists(Path.Combine(folder, "RENLAREL.sln")) ? folder : FindRoot(Path.GetDirectoryName(folder));

    /// <summary>A client of the app, signed in through Windows sign-in as the given user (its password is not checked); anonymous for none.</summary>
    public HttpClient Client(string user = null)
    {
        var client = this.CreateClient();
        if (user != null)
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":x")));
        return client;
    }

    /// <summary>A JSON request body.</summary>
    public static StringContent Json(object body) => new(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

    /// <summary>A loopback port free at the moment.</summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Starts the stand-in program of stubs/<paramref name="name"/> on the given loopback port with the given arguments (its output
    /// read and dropped), and waits (up to 10 s) until it accepts connections.
    /// </summary>
    public static Process StartStub(string name, int port, params string[] arguments)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Directory.GetFiles(Path.Combine(Root, "stubs", name, "bin"), name + ".dll", SearchOption.AllDirectories).First(), "--port", port.ToString() },
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        arguments.ToList().ForEach(start.ArgumentList.Add);
        var process = Process.Start(start);
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        for (var i = 0; i < 100 && !Accepts(port); i++)
            Thread.Sleep(100);
        return process;
    }

    private static bool Accepts(int port)
    {
        try
        {
            using var client = new TcpClient("127.0.0.1", port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        if (environment != null)
            builder.UseEnvironment(environment);
        builder.ConfigureAppConfiguration((context, config) =>
        {
            var shipped = new ConfigurationBuilder().AddJsonFile(Path.Combine(context.HostingEnvironment.ContentRootPath, "appsettings.json")).Build()
                .AsEnumerable().Where(setting => !setting.Key.Contains(":DatabaseServers"));
            config.Sources.Clear();
            config.AddInMemoryCollection(shipped);
            if (database != null)
                config.AddConfiguration(database.Configuration);
            if (settings != null)
                config.AddInMemoryCollection(settings);
        });
    }

    /// <summary>
    /// Runs a pipeline of one step (named as given, else by its step type) for the given companies through the app's pipeline
    /// handler; gives its status and its step log, once the log holds the awaited message if one is given (a procedure's
    /// messages are written to the log as they come, while the run goes on).
    /// </summary>
    public async Task<(string Status, List<PipelineStepLog> Log)> RunStep(IStepDetails details, string name = null, string[] companies = null, string awaitedMessage = null)
    {
        using var scope = this.Services.CreateScope();
        var services = scope.ServiceProvider;
        name ??= details.StepTypeCode;
        var pipelineID = (await services.GetRequiredService<IPipelineService>().PostPipeline(Credentials, new Pipeline { PipelineName = name }))
            .Output[SqlCommandOutputParams.OutputID];
        await services.GetRequiredService<IPipelineStepService>().PostPipelineStep(Credentials,
            new PipelineStep { PipelineID = pipelineID, StepName = name, Active = true, StepCompanyIDs = companies ?? [], StepDetails = details });

        var status = await services.GetRequiredService<PipelineHandler>()
            .RunPipeline(TaskSettings.CreateManualTask(Credentials.ServerName, Credentials.ClusterName, pipelineID, Credentials.Username), new CancellationTokenSource());

        var executionID = (await services.GetRequiredService<IPipelineLogService>().GetAllPipelineLogs(Credentials)).First(l => l.PipelineID == pipelineID).ExecutionID;
        for (var i = 1; ; i++)
        {
            var log = (await services.GetRequiredService<IPipelineStepLogService>()
                .GetPipelineExecutionStepLogs(Credentials, new GetPipelineStepLogsModel { PipelineID = pipelineID, ExecutionID = executionID })).Data.ToList();
            if (awaitedMessage == null || i == 100 || log.Any(entry => entry.LogMessage?.Contains(awaitedMessage) == true))
                return (status, log);
            await Task.Delay(100);
        }
    }
}
