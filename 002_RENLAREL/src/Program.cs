using Microsoft.AspNetCore.Server.HttpSys;
using RENLAREL.Stubs.WindowsSignIn;
using Serilog;

namespace RENLAREL
{
    /// <summary>
    /// Starts the web app: <c>RENLAREL --serviceName=NAME --programDataPath=DIR</c> (as the Windows service does).
    /// </summary>
    public class Program
    {
        private static readonly Dictionary<string, string> Switches = new()
        {
            ["--serviceName"] = "AppConfiguration:CoreSettings:ServiceName",
            ["--programDataPath"] = "AppConfiguration:CoreSettings:ProgramDataPath",
        };

        public static void Main(string[] args)
        {
            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            var programDataPath = new ConfigurationBuilder().AddCommandLine(args, Switches).Build()[Switches["--programDataPath"]];

            return Host.CreateDefaultBuilder(args)
                .UseContentRoot(AppContext.BaseDirectory)
                .ConfigureAppConfiguration(config => config
                    .AddJsonFile(Path.Combine(programDataPath ?? AppContext.BaseDirectory, "appsettings.user.json"), optional: true, reloadOnChange: true)
                    .AddCommandLine(args, Switches))
                .UseSerilog((context, logger) => logger.ReadFrom.Configuration(context.Configuration)
                    .WriteTo.File(Path.Combine(programDataPath ?? Environment.CurrentDirectory, "Logs", "Logs_.txt"), rollingInterval: RollingInterval.Day))
                .ConfigureWebHostDefaults(web =>
                {
                    web.UseStartup<Startup>();

                    // Windows: HTTP.sys with the URL the installer reserved and Windows sign-in; elsewhere Kestrel and the sign-in stand-in.
                    if (OperatingSystem.IsWindows())
                        web.UseHttpSys(options => options.Authentication.Schemes = AuthenticationSchemes.NTLM | AuthenticationSchemes.Negotiate);
                    else
                        web.ConfigureServices(services => services.AddWindowsSignInStandIn());
                });
        }
    }
}
