using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using RENLAREL.Authorization.Handlers;
using RENLAREL.Authorization.Requirements;
using RENLAREL.Exceptions;
using RENLAREL.Middlewares;
using RENLAREL.Models;
using RENLAREL.Models.AppConfiguration;
using RENLAREL.Models.Emails;
using RENLAREL.Models.License;
using RENLAREL.Models.Users;
using RENLAREL.OData.Filters.Action;
using RENLAREL.Services;
using RENLAREL.Services.Cache;
using RENLAREL.Services.Emails;
using RENLAREL.Services.License;
using Xunit;
using static RENLAREL.Tests.StandInApp;

namespace RENLAREL.Tests;

/// <summary>
/// Administration: rights, licence, email, the OData Basic filter and the error middleware.
/// </summary>
public class AdministrationTests
{
    /// <summary>
    /// Answers the calls of an interface with a function of (method name, arguments); the rest return defaults.
    /// </summary>
    public class Fake<T> : DispatchProxy where T : class
    {
        public Func<MethodInfo, object[], object> Answer { get; set; }

        public static T Create(Func<MethodInfo, object[], object> answer)
        {
            var proxy = DispatchProxy.Create<T, Fake<T>>();
            ((Fake<T>)(object)proxy).Answer = answer;
            return proxy;
        }

        protected override object Invoke(MethodInfo targetMethod, object[] args) => this.Answer(targetMethod, args);
    }

    private sealed class Snapshot<T>(T value) : IOptionsSnapshot<T> where T : class
    {
        public T Value => value;

        public T Get(string name) => value;
    }

    /// <summary>
    /// A cluster whose stored procedure system.spGET_UserAccessRights makes "admin" a database administrator.
    /// </summary>
    private static IClusterConnector Cluster() => Fake<IClusterConnector>.Create((method, args) =>
    {
        Assert.Equal("Get", method.Name);
        Assert.Equal("system.spGET_UserAccessRights", args[1]);
        var user = ((ConnectionCredentials)args[0]).Username;
        var rights = new UserAccessRights { IsDatabaseAdmin = user == "admin", IntegrationRights = "" };
        return Task.FromResult(new GetStoredProcedureResult<UserAccessRights>(200, "Get", [], rights));
    });

    [Fact]
    public async Task PlanningRightsFollowFactoryAndProductLineRights()
    {
        var rights = new[]
        {
            new UserRightInformation { FactoryID = "10", ProductLineID = "", UserRight = "Read" },
            new UserRightInformation { FactoryID = "10", ProductLineID = "20", UserRight = "Write" }
        };
        var cluster = Fake<IClusterConnector>.Create((method, args) => args[1] switch
        {
            "system.spGET_UserAccessRights" => Task.FromResult(new GetStoredProcedureResult<UserAccessRights>(200, "Get", [], new UserAccessRights())),
            "system.spGET_UserRightInformation" => Task.FromResult(new GetStoredProcedureResult<IReadOnlyCollection<UserRightInformation>>(200, "Get", [], rights)),
            _ => throw new InvalidOperationException((string)args[1])
        });
        var users = new UserService(cluster, new HttpContextAccessor());
        var credentials = new ConnectionCredentials { ServerName = "SQL01", ClusterName = "PLANNING", Username = "anna" };

        Assert.True(await users.HasReadRightsToPlanningObject(credentials, new() { Factory = "10" }));
        Assert.False(await users.HasWriteRightsToPlanningObject(credentials, new() { Factory = "10" }));
        Assert.True(await users.HasWriteRightsToPlanningObject(credentials, new() { Factory = "10", ProductLine = "20" }));
        Assert.False(await users.HasReadRightsToPlanningObject(credentials, new() { Factory = "11" }));
        Assert.False(await users.HasReadRightsToPlanningObject(credentials, null));
        Assert.True(await users.HasRightsToPlanning(credentials));
    }

    private static async Task<bool> IsDatabaseAdministrator(string user)
    {
        var services = new ServiceCollection()
            .AddMemoryCache()
            .AddSingleton<IHttpContextAccessor, HttpContextAccessor>()
            .AddSingleton(Cluster())
            .AddTransient<IUserService, UserService>()
            .AddSingleton<IUserRightsCache, UserRightsCache>()
            .BuildServiceProvider();
        var principal = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Name, user)], "Test"));
        var httpContext = new DefaultHttpContext { User = principal };
        httpContext.Request.RouteValues["server"] = "SQL01";
        httpContext.Request.RouteValues["cluster"] = "PLANNING";
        var accessor = services.GetRequiredService<IHttpContextAccessor>();
        accessor.HttpContext = httpContext;

        var handler = new DatabaseAdministratorRightHandler(services.GetRequiredService<IUserRightsCache>(), accessor);
        var context = new AuthorizationHandlerContext([new DatabaseAdministratorRightRequirement()], principal, null);
        await handler.HandleAsync(context);
        return context.HasSucceeded;
    }

    [Fact]
    public async Task DatabaseAdministratorRightFollowsTheUsersRights()
    {
        Assert.True(await IsDatabaseAdministrator("admin"));
        Assert.False(await IsDatabaseAdministrator("anna"));
    }

    private static RENLARELLicenseService LicenseService(string programData, string licenseServerUrl = null) =>
        new(Fake<IProgramDataService>.Create((method, _) => method.Name == nameof(IProgramDataService.GetRENLARELLicenseFilePath) ? Path.Combine(programData, "RENLAREL.lic") : null),
            new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>(),
            new Snapshot<CoreSettings>(new CoreSettings { LicenseServerUrl = licenseServerUrl ?? $"http://127.0.0.1:{FreePort()}" }));

    /// <summary>
    /// A licence server on 127.0.0.1 that refuses (404) the one request it takes, and gives that request's first line.
    /// </summary>
    private static async Task<string> RefuseOneLicence(TcpListener listener)
    {
        using var client = await listener.AcceptTcpClientAsync();
        using var stream = client.GetStream();
        using var reader = new StreamReader(stream, Encoding.ASCII);
        var requestLine = await reader.ReadLineAsync();
        while (!string.IsNullOrEmpty(await reader.ReadLineAsync()))
        {
        }

        await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
        return requestLine;
    }

    [Fact]
    public async Task LicenceCheckReportsAMissingLicence()
    {
        var service = LicenseService(Directory.CreateTempSubdirectory().FullName);

        Assert.Equal(new[] { RENLARELLicenseCheckErrors.LicenseFileMissing }, await service.CheckRENLARELLicense());
        Assert.Null(await service.GetRENLARELLicenseInformation());
    }

    [Fact]
    public async Task LicenceFileNotConfirmedByTheLicenceServerIsInvalid()
    {
        var programData = Directory.CreateTempSubdirectory().FullName;
        await File.WriteAllTextAsync(Path.Combine(programData, "RENLAREL.lic"), "{\"LicenseKey\":\"unconfirmed\",\"Databases\":[\"PLANNING\"]}");
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var server = RefuseOneLicence(listener);

        var errors = await LicenseService(programData, $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}")
            .CheckRENLARELLicense(new ConnectionCredentials { ServerName = "SQL01", ClusterName = "OTHER" });
        var request = await server;
        listener.Stop();

        Assert.Equal("GET /license/validate/unconfirmed HTTP/1.1", request);
        Assert.Equal(new[] { RENLARELLicenseCheckErrors.DatabaseNotLicensed, RENLARELLicenseCheckErrors.LicenseInvalid }, errors);
    }

    [Fact]
    public async Task SavingTheConfigurationKeepsWhatItWasNotGiven()
    {
        var programData = Directory.CreateTempSubdirectory().FullName;
        var userSettings = Path.Combine(programData, "appsettings.user.json");
        await File.WriteAllTextAsync(userSettings, "{\"AppConfiguration\":{\"CoreSettings\":{\"FileSystemAccessEnabled\":true}}}");
        using var app = new StandInApp(null, new Dictionary<string, string>
        {
            ["AppConfiguration:CoreSettings:ProgramDataPath"] = programData,
            ["WindowsSignIn:LocalAdministrators:0"] = "admin"
        }, "Production");
        var client = app.Client("admin");
        var configuration = JObject.Parse(await client.GetStringAsync("api/Configuration"));
        configuration["coreSettings"]["carteServiceURL"] = "http://127.0.0.1:8082";

        var response = await client.PostAsync("api/Configuration", Json(configuration));

        // read as the program reads its settings: appsettings.json, then the user's file
        var saved = new ConfigurationBuilder().AddJsonFile(Path.Combine(Root, "002_RENLAREL", "appsettings.json")).AddJsonFile(userSettings).Build();
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("RENLAREL", saved["AppConfiguration:AppName"]);
        Assert.Equal("http://127.0.0.1:8082", saved["AppConfiguration:CoreSettings:CarteServiceURL"]);
    }

    /// <summary>
    /// A one-message SMTP server on 127.0.0.1 that accepts AUTH PLAIN and returns what was said to it.
    /// </summary>
    private static async Task<string> ReceiveOneMail(TcpListener listener)
    {
        using var client = await listener.AcceptTcpClientAsync();
        using var stream = client.GetStream();
        using var reader = new StreamReader(stream, Encoding.ASCII);
        using var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
        var transcript = new StringBuilder();
        await writer.WriteLineAsync("220 localhost ESMTP");
        while (await reader.ReadLineAsync() is { } line)
        {
            transcript.AppendLine(line);
            var command = line.Split(' ')[0].ToUpperInvariant();
            if (command == "EHLO")
            {
                await writer.WriteAsync("250-localhost\r\n250 AUTH PLAIN\r\n");
            }
            else if (command == "AUTH")
            {
                await writer.WriteLineAsync("235 2.7.0 Authentication successful");
            }
            else if (command == "DATA")
            {
                await writer.WriteLineAsync("354 Go ahead");
                while (await reader.ReadLineAsync() is { } data && data != ".")
                {
                    transcript.AppendLine(data);
                }

                await writer.WriteLineAsync("250 2.0.0 Queued");
            }
            else if (command == "QUIT")
            {
                await writer.WriteLineAsync("221 Bye");
                break;
            }
            else
            {
                await writer.WriteLineAsync("250 OK");
            }
        }

        return transcript.ToString();
    }

    [Fact]
    public async Task EmailIsHandedToTheSmtpServer()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var server = ReceiveOneMail(listener);
        var sender = new EmailSenderService(new Snapshot<EmailConfig>(new EmailConfig
        {
            SmtpHost = "127.0.0.1",
            SmtpPort = ((IPEndPoint)listener.LocalEndpoint).Port,
            SmtpUser = "renlarel",
            SmtpPassword = "secret",
            Encryption = "None",
            EmailSenderAddress = "renlarel@example.test",
            MaxSendEmailsPerBatch = 10
        }));

        await sender.Send(new EmailToSend
        {
            EmailSubject = "Pipeline finished",
            EmailText = "<p>Done</p>",
            EmailRecipients = "anna@example.test; ben@example.test",
            EmailAttachments = [new FileAttachment { FileName = "log.txt", FileBody = Encoding.UTF8.GetBytes("ok") }]
        });
        var transcript = await server;
        listener.Stop();

        Assert.Equal(string.Empty, sender.ValidateConfig());
        Assert.Contains("MAIL FROM:<renlarel@example.test>", transcript);
        Assert.Contains("RCPT TO:<anna@example.test>", transcript);
        Assert.Contains("RCPT TO:<ben@example.test>", transcript);
        Assert.Contains("Subject: Pipeline finished", transcript);
        Assert.Contains("log.txt", transcript);
    }

    [Fact]
    public async Task EmailConnectionTestReportsARefusedServer()
    {
        var sender = new EmailSenderService(new Snapshot<EmailConfig>(new EmailConfig { SmtpHost = "127.0.0.1", SmtpPort = FreePort(), Encryption = "None" }));

        Assert.NotEqual(string.Empty, await sender.TestConnection());
        Assert.Contains("Smtp User", sender.ValidateConfig());
    }

    private static IActionResult ODataRequest(string authorization)
    {
        var preferences = Fake<IUserPreferenceService>.Create((method, _) => Task.FromResult(method.Name switch
        {
            nameof(IUserPreferenceService.GetODataUsername) => "powerbi",
            nameof(IUserPreferenceService.GetODataPassword) => "s3cret",
            _ => throw new InvalidOperationException(method.Name)
        }));
        var httpContext = new DefaultHttpContext();
        httpContext.Request.Headers.Authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(authorization));
        var context = new ActionExecutingContext(new Microsoft.AspNetCore.Mvc.ActionContext(httpContext, new RouteData(), new ActionDescriptor()), [],
            new Dictionary<string, object> { ["server"] = "SQL01", ["cluster"] = "PLANNING" }, null);

        new ODataBasicAuthActionFilter(preferences).OnActionExecuting(context);
        return context.Result;
    }

    [Fact]
    public void ODataBasicAuthRefusesAWrongPassword()
    {
        Assert.IsType<UnauthorizedObjectResult>(ODataRequest("powerbi:wrong"));
        Assert.Null(ODataRequest("powerbi:s3cret"));
    }

    private static async Task<(int Status, string Body)> Fail(Exception exception)
    {
        var context = new DefaultHttpContext();
        context.Response.Body = new MemoryStream();
        await new ErrorHandlingMiddleware(_ => throw exception).Invoke(context);
        context.Response.Body.Position = 0;
        return (context.Response.StatusCode, await new StreamReader(context.Response.Body).ReadToEndAsync());
    }

    [Fact]
    public async Task ErrorMiddlewareTurnsExceptionsIntoStatusCodes()
    {
        var business = await Fail(new RenlarelException("Factory 10 does not exist"));
        var forbidden = await Fail(new ForbiddenAccessException("no right"));
        var crash = await Fail(new NullReferenceException("internal detail"));

        Assert.Equal(400, business.Status);
        Assert.Contains("Factory 10 does not exist", business.Body);
        Assert.Equal(403, forbidden.Status);
        Assert.Equal(500, crash.Status);
        Assert.DoesNotContain("internal detail", crash.Body);
    }
}
