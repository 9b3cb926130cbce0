/*
 * The service settings that ServiceManager and Watchdog read after they are bound from
 * configuration.
 */
namespace RENLAREL.WindowsService.Data;

using System.Collections.Generic;
using RENLAREL.Core.Data;

public interface IServiceOptions
{
    string Name { get; set; }
    List<string> Urls { get; set; }
    string CertificateThumbprint { get; set; }
    int WatchdogSeconds { get; set; }
    string Environment { get; set; }
}
