/*
 * A plain settable implementation of IWebHostEnvironment, so content-root and web-root paths and
 * providers can be assigned directly instead of by a web hosting builder.
 */
namespace RENLAREL.WindowsService.Data.Poco;

using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.FileProviders;

public class WebHostEnvironment : IWebHostEnvironment
{
    public WebHostEnvironment()
    {
    }

    public IFileProvider WebRootFileProvider { get; set; }
    public string WebRootPath { get; set; }
    public string EnvironmentName { get; set; }
    public string ApplicationName { get; set; }
    public string ContentRootPath { get; set; }
    public IFileProvider ContentRootFileProvider { get; set; }
}
