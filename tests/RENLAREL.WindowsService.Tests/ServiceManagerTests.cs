using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using RENLAREL.WindowsService;
using RENLAREL.WindowsService.Services;
using Xunit;

public class ServiceManagerTests
{
    // The installer lays out service/ and web/ side by side; here the test's own folder plays service/.
    private static int LayOutWebProgram(string programDataPath)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var web = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "web"));
        Directory.CreateDirectory(Path.Combine(web, "api"));
        File.WriteAllText(Path.Combine(web, "api", "ping"), "pong");
        var program = Path.Combine(web, "RENLAREL");
        File.WriteAllText(program, $"#!/bin/sh\nexec python3 -m http.server {port} --bind 127.0.0.1\n");
        File.SetUnixFileMode(program, (UnixFileMode)0x1ED);

        Directory.CreateDirectory(programDataPath);
        File.WriteAllText(Path.Combine(programDataPath, "service.appsettings.json"),
            $"{{\"ServiceOptions\":{{\"Name\":\"RENLAREL Test\",\"Urls\":[\"http://0.0.0.0:{port}\"],\"WatchdogSeconds\":1}}}}");
        return port;
    }

    private static async Task<bool> BecomesAlive(IWebService service)
    {
        for (var i = 0; i < 40; i++)
        {
            if (await service.CheckIsAliveAsync())
                return true;
            await Task.Delay(250);
        }
        return false;
    }

    [Fact]
    public async Task ServiceStartsTheWebProgramAndTheWatchdogRestartsItWhenItDies()
    {
        var port = LayOutWebProgram(Path.Combine(Path.GetTempPath(), "renlarel-service-test"));
        using var service = new ServiceManager(Path.Combine(Path.GetTempPath(), "renlarel-service-test"));

        service.Start();
        Assert.True(await BecomesAlive(service));

        var pgrep = Process.Start(new ProcessStartInfo("pgrep", $"-f \"http.server {port}\"") { RedirectStandardOutput = true });
        var web = Process.GetProcessById(int.Parse(pgrep.StandardOutput.ReadLine()));
        web.Kill();
        web.WaitForExit();
        Assert.True(await BecomesAlive(service));

        ((IWebService)service).Stop();
        Assert.False(await service.CheckIsAliveAsync());
    }
}
