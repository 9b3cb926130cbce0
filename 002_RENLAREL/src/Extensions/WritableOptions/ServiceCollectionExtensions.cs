/*
 * Registers options of type T bound to a configuration section. It also adds a transient
 * IWritableOptions<T> that writes changes back to a JSON file, appsettings.json by default. Each
 * resolution builds a new WritableOptions from the host environment, the options monitor and the
 * program data service, passing the section key so updates target the same section.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using RENLAREL.Services;

namespace RENLAREL.Extensions.WritableOptions;

#pragma warning disable CS1591
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Used for editing appsettings at runtime
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public static void ConfigureWritable<T>(this IServiceCollection services, IConfigurationSection section, string file = "appsettings.json") where T : class, new()
    {
        services.Configure<T>(section);
        services.AddTransient<IWritableOptions<T>>(provider =>
        {
            var environment = provider.GetService<IWebHostEnvironment>();
            var options = provider.GetService<IOptionsMonitor<T>>();
            var programdata = provider.GetService<IProgramDataService>();
            return new WritableOptions<T>(programdata, environment, options, section.Key, file);
        });
    }
}
