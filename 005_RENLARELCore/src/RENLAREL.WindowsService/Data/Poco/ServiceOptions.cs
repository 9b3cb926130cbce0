namespace RENLAREL.WindowsService.Data.Poco;

using System.Collections.Generic;
using RENLAREL.Core.Data;
using RENLAREL.WindowsService.Data;

/// <summary>
/// Defaults apply when the section is missing and to any key the JSON omits.
/// </summary>
public class ServiceOptions : IServiceOptions
{
    public ServiceOptions()
    {
    }

    /// <summary>
    /// Thumbprint of the certificate used by the web service.
    /// </summary>
    public string CertificateThumbprint { get; set; }

    /// <summary>
    /// Service name.
    /// </summary>
    public string Name { get; set; } = "Generic RENLAREL";

    /// <summary>
    /// How many seconds will watchdog HTTP request GET wait for web service response.
    /// </summary>
    public int WatchdogSeconds { get; set; } = 60;

    /// <summary>
    /// Urls on which will web service listen for HTTP requests from clients.
    /// </summary>
    public List<string> Urls { get; set; } = new List<string>();

    /// <summary>
    /// Environment name: Production, Development
    /// </summary>
    public string Environment { get; set; } = "Production";
}
