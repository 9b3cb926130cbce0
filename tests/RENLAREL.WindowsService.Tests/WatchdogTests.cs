using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using RENLAREL.Core.Utils;
using RENLAREL.WindowsService;
using RENLAREL.WindowsService.Data.Poco;
using RENLAREL.WindowsService.Services;
using Xunit;

public class WatchdogTests
{
    private class DeadWebService : IWebService
    {
        public int Restarts;
        public readonly ManualResetEventSlim Stopped = new ManualResetEventSlim();

        public Task<bool> CheckIsAliveAsync() => Task.FromResult(false);

        public Task<bool> RestartAsync()
        {
            Interlocked.Increment(ref this.Restarts);
            return Task.FromResult(false);
        }

        public void Stop() => this.Stopped.Set();

        public void Dispose()
        {
        }
    }

    [Fact]
    public void DeadWebServiceIsRestartedFourTimesThenTheServiceStops()
    {
        var web = new DeadWebService();
        using var watchdog = new Watchdog(new ServiceOptions { WatchdogSeconds = 1 }, web, NullLogger.Instance);

        watchdog.Start();

        Assert.True(web.Stopped.Wait(TimeSpan.FromSeconds(20)));
        Assert.Equal(4, web.Restarts);
    }

    private class FailingRestartWebService : IWebService
    {
        public int Restarts;
        public readonly ManualResetEventSlim Stopped = new ManualResetEventSlim();

        public Task<bool> CheckIsAliveAsync() => Task.FromResult(false);

        public Task<bool> RestartAsync()
        {
            Interlocked.Increment(ref this.Restarts);
            throw new InvalidOperationException("The web app could not be started.");
        }

        public void Stop() => this.Stopped.Set();

        public void Dispose()
        {
        }
    }

    [Fact]
    public void RestartThatThrowsCountsAsFailedAndTheServiceStopsAfterFourTries()
    {
        var web = new FailingRestartWebService();
        using var watchdog = new Watchdog(new ServiceOptions { WatchdogSeconds = 1 }, web, NullLogger.Instance);

        watchdog.Start();

        Assert.True(web.Stopped.Wait(TimeSpan.FromSeconds(20)));
        Assert.Equal(4, web.Restarts);
    }

    [Theory]
    [InlineData("https://0.0.0.0:8443/", "https://127.0.0.1:8443/")]
    [InlineData("http://server01:5000/", "http://server01:5000/")]
    public void WildcardHostIsPingedOnLoopback(string url, string expected)
    {
        Assert.Equal(new Uri(expected), Utils.ParseRENLARELAppUrl(new Uri(url)));
    }
}
