/*
 * A plain settable implementation of IHostEnvironment, so environment values can be assigned
 * directly instead of by a hosting builder.
 */
namespace RENLAREL.WindowsService.Data.Poco;

using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;

public class HostEnvironment : IHostEnvironment
{
    public HostEnvironment()
    {
    }

    public string EnvironmentName { get; set; }
    public string ApplicationName { get; set; }
    public string ContentRootPath { get; set; }
    public IFileProvider ContentRootFileProvider { get; set; }
}
