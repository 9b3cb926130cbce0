using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using RENLAREL.WindowsService;
using RENLAREL.WindowsService.Services;
using Xunit;

public class ServiceManagerTests
{
    // The installer lays out service/ and web/ side by side: here the test's own folder plays service/, and web/ is the built web app.
    private static int LayOut(string programDataPath)
    {
        var service = new DirectoryInfo(AppContext.BaseDirectory);
        var root = service;
        while (!File.Exists(Path.Combine(root.FullName, "RENLAREL.sln")))
            root = root.Parent;
        var web = new DirectoryInfo(Path.Combine(service.Parent.FullName, "web"));
        if (web.LinkTarget == null)
        {
            if (web.Exists)
                web.Delete(true);
            Directory.CreateSymbolicLink(web.FullName, Path.Combine(root.FullName, "002_RENLAREL", "bin", "RENLAREL", service.Parent.Name, service.Name));
        }

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        // the watchdog stays out of the way: the test restarts the web app itself
        Directory.CreateDirectory(programDataPath);
        File.WriteAllText(Path.Combine(programDataPath, "service.appsettings.json"),
            $"{{\"ServiceOptions\":{{\"Name\":\"RENLAREL Test\",\"Urls\":[\"http://0.0.0.0:{port}\"],\"WatchdogSeconds\":3600}}}}");
        File.WriteAllText(Path.Combine(programDataPath, "appsettings.user.json"), $"{{\"Urls\":\"http://127.0.0.1:{port}\"}}");
        return port;
    }

    private static async Task<bool> BecomesAlive(IWebService service)
    {
        for (var i = 0; i < 240; i++)
        {
            if (await service.CheckIsAliveAsync())
                return true;
            await Task.Delay(250);
        }
        return false;
    }

    private static int LogLines(string programDataPath, string text)
    {
        var count = 0;
        foreach (var file in Directory.GetFiles(Path.Combine(programDataPath, "Logs")))
        {
            using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
                count += line.Contains(text) ? 1 : 0;
        }
        return count;
    }

    [Fact]
    public async Task ServiceRunsTheWebAppThatKeepsAnsweringWhileItLogsRestartsAndStopsIt()
    {
        var programDataPath = Path.Combine(Path.GetTempPath(), "renlarel-service-" + Guid.NewGuid().ToString("N"));
        var port = LayOut(programDataPath);
        using var service = new ServiceManager(programDataPath);
        using var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/"), Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(@"DOMAIN\admin:x")));

        service.Start();
        try
        {
            Assert.True(await BecomesAlive(service));

            // each failure logs its stack trace (some KB) to the console, which the service reads, and to the log file
            for (var i = 0; i < 50; i++)
                Assert.Equal(HttpStatusCode.InternalServerError, (await client.GetAsync("api/Company/NOSERVER/RENLAREL")).StatusCode);
            Assert.Equal(50, LogLines(programDataPath, "Unhandled error on GET /api/Company/NOSERVER/RENLAREL"));

            // a restart ends the web app and starts it anew: the new one can listen on the same address only if the old one is gone
            Assert.True(await service.RestartAsync());
            Assert.True(await BecomesAlive(service));
            Assert.Equal(2, LogLines(programDataPath, "Now listening on: http://127.0.0.1:" + port));
        }
        finally
        {
            ((IWebService)service).Stop();
        }

        Assert.False(await service.CheckIsAliveAsync());
        Directory.Delete(programDataPath, true);
    }
}
