/*
 * Periodically pings the web service through IWebService, restarts it when the ping fails, and
 * stops the whole service after repeated failures. Start arms a Timer whose first delay and period
 * both equal WatchdogSeconds in milliseconds, for example 60 → 60000 ms. Each tick runs on a pool
 * thread and blocks on the async calls, and a flag skips a tick while the previous one is still
 * running. Stop and Dispose release the timer.
 */
namespace RENLAREL.WindowsService;

using System;
using System.Threading;
using Microsoft.Extensions.Logging;
using RENLAREL.WindowsService.Data;
using RENLAREL.WindowsService.Services;

public class Watchdog : IDisposable
{
    private IWebService webService;
    private ILogger logger;
    private Timer timer;
    private int watchdogMilliseconds;
    /// <summary>
    /// Start resets this to 0, and a healthy ping also sets it to 0. A failed restart or an
    /// exception adds one, while a successful restart sets it to 1.
    /// </summary>
    private int counter = 1;
    private int maxRetry = 4;
    private bool isExecutingOnTimerFired = false;

    public Watchdog(IServiceOptions options, IWebService webService, ILogger logger)
    {
        this.webService = webService;
        this.logger = logger;
        this.watchdogMilliseconds = options.WatchdogSeconds * 1000;
    }

    private void OnTimerFiredCallback(object state)
    {
        Watchdog watchdog = state as Watchdog;

        // Ticks that arrive while a slow ping or restart is still running are dropped, not queued.
        if (!watchdog.isExecutingOnTimerFired)
        {
            watchdog.isExecutingOnTimerFired = true;

            try
            {
            var isAlive = watchdog.webService.CheckIsAliveAsync().Result;

            if (!isAlive)
            {
                watchdog.logger.LogWarning("Web service is not responding.");

                // Trace: starting from 0, four failed restarts raise counter to 1, 2, 3 and then
                // 4. On the next failed ping 4 < 4 is false, so the service is stopped instead of
                // restarted.
                if (watchdog.counter < watchdog.maxRetry)
                {
                    watchdog.logger.LogWarning($"Trying to restart web service. count: {watchdog.counter} ");

                    isAlive = watchdog.webService.RestartAsync().Result;

                    if (!isAlive)
                    {
                        watchdog.logger.LogError("Web service restart failed.");

                        this.counter++;
                    }
                    else
                    {
                        this.counter = 1;

                        watchdog.logger.LogError("Web service restart success.");
                    }
                }
                else
                {
                    // Stops the whole service through IWebService and disposes the timer, so no
                    // further ticks run.
                    watchdog.webService.Stop();

                    // clean up timer
                    watchdog.timer?.Dispose();
                    watchdog.timer = null;
                }
            }
            else
                watchdog.counter = 0;
            }
            catch (Exception ex)
            {
                // An exception counts as a failure toward the limit, but no restart is attempted
                // on that tick.
                watchdog.logger?.LogError(ex, "Watchdog check failed.");
                watchdog.counter++;
            }
            finally
            {
                watchdog.isExecutingOnTimerFired = false;
            }
        }
    }

    public void Stop()
    {
        this.timer?.Dispose();
        this.timer = null;
    }

    public void Start()
    {
        this.counter = 0;
        // The instance itself is passed as the timer state, and the callback reads its fields
        // through that state.
        this.timer = new Timer(this.OnTimerFiredCallback, this, this.watchdogMilliseconds, this.watchdogMilliseconds);
    }

    public void Dispose()
    {
        this.webService = null;

        this.timer?.Dispose();
        this.timer = null;

        this.logger = null;
    }
}
