/*
 * The operations the Watchdog uses to probe, restart and stop the hosted web server.
 */
namespace RENLAREL.WindowsService.Services;

using System;
using System.Threading.Tasks;

public interface IWebService : IDisposable
{
    public Task<bool> RestartAsync();
    public Task<bool> CheckIsAliveAsync();
    public void Stop();
}
