/*
 * Runs the web application as a child process under a Windows service and keeps it alive.
 * Construction reads the service options from appsettings.json beside the assembly, overlaid by
 * service.appsettings.json in the program data folder, builds an event-log logger and sets
 * ServiceName. OnStart reports a pending state, then on a pool thread prepares and launches the
 * web executable from the sibling web folder, creates the Watchdog, and reports running or
 * stopped. The Watchdog calls back through IWebService to ping, restart or stop, OnStop kills the
 * process tree, and Dispose releases the watchdog and the process.
 */
namespace RENLAREL.WindowsService;

using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Reflection;
using System.ServiceProcess;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.EventLog;
using RENLAREL.Core.Data;
using RENLAREL.Core.Extensions;
using RENLAREL.Core.Utils;
using RENLAREL.WindowsService.Data;
using RENLAREL.WindowsService.Data.Poco;
using RENLAREL.WindowsService.Runtime;
using RENLAREL.WindowsService.Services;

/// <summary>
/// Acts as both the ServiceBase that the Service Control Manager drives and the IWebService that
/// its own Watchdog controls.
/// </summary>
public class ServiceManager : ServiceBase, IWebService
{
    /// <summary>
    /// Set by InitializeWebHost. It stays null until then, and CheckIsAliveAsync reads it only
    /// after isWebHostInitialized is true.
    /// </summary>
    private Uri baseUrl = null;
    private Watchdog watchdog;
    private ILogger logger;
    /// <summary>
    /// The parent of the folder holding the service assembly; the web app is looked up in its "web"
    /// subfolder.
    /// </summary>
    private DirectoryInfo baseInstallDirInfo;
    /// <summary>
    /// Each InitializeWebHost call replaces this with a new Process, because StopWebServerAsync
    /// disposes the old one.
    /// </summary>
    private System.Diagnostics.Process webHost;
    private IServiceOptions serviceOptions;
    private string programDataPath;
    /// <summary>
    /// Only the first OnStart builds the web host and the Watchdog. Later starts reuse both.
    /// </summary>
    private bool isInitialized = false;
    /// <summary>
    /// Gates the start, stop and ping paths. Nothing here sets it back to false.
    /// </summary>
    private bool isWebHostInitialized = false;

    /// <summary>
    /// Create an instance of ServiceManager.
    /// </summary>
    /// <param name="programDataPath">Path to service configuration files.</param>
    public ServiceManager(string programDataPath)
    {
        // The web host and the Watchdog are not created here. Because appsettings.json is loaded
        // as a required file, a missing file makes construction throw rather than OnStart.
        this.Initialize(programDataPath);
    }

    protected override void OnStart(string[] args)
    {
        // The wait hint of 60 * 1000 = 60000 ms tells the Service Control Manager how long the
        // pending start may take before the next status update.
        ServiceStatus serviceStatus = new ServiceStatus
        {
            dwCurrentState = ServiceState.SERVICE_START_PENDING,
            dwWaitHint = 60 * 1000 // message in ms.
        };
        Advapi32.SetServiceStatus(this.ServiceHandle, ref serviceStatus);

        var methodName = "ServiceManager.OnStart";

        if (args != null)
            logger.LogInformation(methodName + ", entered with args: " + string.Join(",", args));

        ServiceManager service = this;

        // The work runs on a pool thread so that OnStart returns at once. The final state is
        // reported later by the continuation.
        Task.Run<bool>(() =>
        {
            Result<string> result = new Result<string>() { Success = true };
            string startMessage = string.Empty;

            // The Watchdog holds this instance and is created only once, so it survives later
            // restarts of the web process.
            if (!this.isInitialized)
            {
                this.InitializeWebHost();

                //   Watchdog must be initialized in OnStart because it use EventLog and in OnStart service has permission to create event log entry.
                this.watchdog = new Watchdog(serviceOptions, this, this.logger);
                this.isInitialized = true;
            }

            // result starts out as success, so the start is always attempted.
            if (result.Success)
            {
                using (CancellationTokenSource cts = new CancellationTokenSource())
                {
                    result = this.StartWebServerAsync(cts);
                }
            }

            // Throwing faults the task, which makes the continuation report SERVICE_STOPPED.
            if (!result.Success)
                throw new Exception(result.Message);

            return result.Success;

        }).ContinueWith(task =>     // use ContinueWith to avoid ServiceManager stuck during OnStart
        {
            bool isSuccess = false;

            // An empty Urls list makes First() throw inside InitializeWebHost, and that failure
            // also ends up here.
            if (task.IsFaulted)
            {
                service.logger?.LogError(methodName + ", failed to start service. Exception: " + task.Exception.ToJson());
            }
            else
            {
                isSuccess = true;

                service.logger?.LogInformation($"{methodName}, service started, ServiceName: {service.ServiceName}. Urls: {String.Join(",", this.serviceOptions.Urls)}");

                // The Watchdog starts only after a successful launch, so it never pings a process
                // that was never started.
                this.watchdog.Start();
            }

            ServiceStatus serviceStatus = new ServiceStatus
            {
                dwCurrentState = isSuccess ? ServiceState.SERVICE_RUNNING : ServiceState.SERVICE_STOPPED
            };
            Advapi32.SetServiceStatus(this.ServiceHandle, ref serviceStatus);

            service = null;
        });
    }

    /// <summary>
    /// When implemented in a derived class, executes when a Stop command is sent to the service by the Service Control Manager (SCM). Specifies actions to take when a service stops running.
    /// </summary>
    protected override void OnStop()
    {
        // The same 60000 ms hint as for the start, here covering the kill and the wait for the
        // process to exit.
        ServiceStatus serviceStatus = new ServiceStatus
        {
            dwCurrentState = ServiceState.SERVICE_STOP_PENDING,
            dwWaitHint = 60 * 1000 // message in ms.
        };
        Advapi32.SetServiceStatus(this.ServiceHandle, ref serviceStatus);

        string methodName = "ServiceManager.OnStop";

        try
        {
            logger.LogInformation(methodName + " entered, ServiceName: " + this.ServiceName);

            // The Watchdog is stopped first so that it cannot restart the server while it is being
            // killed.
            this.watchdog?.Stop();

            Result<string> result = new Result<string>() { Success = true };

            using (CancellationTokenSource cts = new CancellationTokenSource())
            {
                result = this.StopWebServerAsync(cts);
            }

            if (!result.Success)
            {
                logger.LogError(methodName + ", failed to stop service. Exception: " + result.Message);
            }
            else
            {
                logger.LogInformation(methodName + ", service stopped. ServiceName: " + this.ServiceName);
            }
        }
        catch (Exception ex)
        {
            // Process.Kill throws when no process was ever started. The exception is logged here,
            // and SERVICE_STOPPED is still reported below.
            logger.LogError(methodName + ", failed to stop service. Exception: " + ex.ToJson());
        }

        serviceStatus = new ServiceStatus()
        {
            dwCurrentState = ServiceState.SERVICE_STOPPED
        };
        Advapi32.SetServiceStatus(this.ServiceHandle, ref serviceStatus);
    }

    /// <summary>
    /// Releases the Watchdog timer and the web process only when disposing is true, then clears the
    /// references.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            this.watchdog?.Dispose();
            this.watchdog = null;

            this.serviceOptions = null;

            this.webHost?.Dispose();
            this.webHost = null;

            this.logger = null;
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Runs the same start sequence outside ServiceBase. A null args value skips the argument log
    /// line.
    /// </summary>
    public void Start(string[] args = null)
    {
        this.OnStart(args);
    }

    /// <summary>
    /// Runs synchronously and returns an already completed task. If the stop step fails, for
    /// example because the host was never initialized, the start step is skipped and false is
    /// returned.
    /// </summary>
    public Task<bool> RestartAsync()
    {
        bool isSuccess = false;

        #region Restart WebHost

        #region Stop WebHost

        this.logger.LogInformation("Trying to stop WebHost");

        Result<string> result;
        using (CancellationTokenSource cts = new CancellationTokenSource())
        {
            result = this.StopWebServerAsync(cts);
        }

        #endregion

        #region Start WebHost

        if (result.Success)
        {
            logger.LogInformation("Trying to start WebHost");

            // Builds a fresh Process, because StopWebServerAsync disposed the previous one.
            this.InitializeWebHost();

            using (CancellationTokenSource cts = new CancellationTokenSource())
            {
                result = this.StartWebServerAsync(cts);
            }
        }

        #endregion

        if (!result.Success)
            logger.LogError("Restart WebHost failed: " + result.Message);
        else
        {
            isSuccess = true;
            logger.LogInformation("WebHost restarted.");
        }

        #endregion

        return Task.FromResult<bool>(isSuccess);
    }

    /// <summary>
    /// Returns true only when GET api/ping answers with a success status. It returns false when the
    /// host is not initialized or when any exception is thrown, including connection failures and
    /// timeouts.
    /// </summary>
    public async Task<bool> CheckIsAliveAsync()
    {
        bool result = false;

        try
        {
            if (this.isWebHostInitialized)
            {
                var clientHandler = new HttpClientHandler
                {
                    ServerCertificateCustomValidationCallback =
                        (sender, cert, chain, sslPolicyErrors) =>
                        {
                            // A certificate is accepted if its chain validates, or if its
                            // thumbprint equals the configured CertificateThumbprint, compared
                            // without regard to case.
                            return sslPolicyErrors == SslPolicyErrors.None
                                || (cert != null
                                    && !string.IsNullOrEmpty(this.serviceOptions?.CertificateThumbprint)
                                    && cert.Thumbprint.Equals(this.serviceOptions.CertificateThumbprint, StringComparison.OrdinalIgnoreCase));
                        }
                };
                using (var httpClient = new System.Net.Http.HttpClient(clientHandler))
                {
                    httpClient.BaseAddress = new Uri(this.baseUrl.AbsoluteUri);

                    var response = await httpClient.GetAsync("api/ping");

                    result = response.IsSuccessStatusCode;

                    logger.LogTrace($"Ping result: {response.StatusCode}");
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogError("Ping exception: " + ex.ToJson());
        }

        return result;
    }

    /// <summary>
    /// ServiceBase.Stop runs the service's stop sequence, which includes OnStop. This is how the
    /// Watchdog ends the whole service.
    /// </summary>
    void IWebService.Stop()
    {
        base.Stop();
    }

    #region private methods

    private void InitializeServiceOptions()
    {
        // Example layout: if the assembly is in <install>/service, baseInstallDirInfo is <install>
        // and the web app is in <install>/web.
        string assemblyFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        this.baseInstallDirInfo = new DirectoryInfo(Path.Combine(assemblyFolderPath, ".."));

        string appPath = assemblyFolderPath;

        // Keys in the later, optional file override the same keys in appsettings.json. The first
        // file is required, and a missing copy throws when Build runs. Neither file is reloaded on
        // change, so edits need a service restart.
        IConfigurationRoot config = new ConfigurationBuilder()
                                    .SetBasePath(appPath)
                                    .AddJsonFile("appsettings.json", false, false)
                                    .AddJsonFile(Path.Combine(this.programDataPath, "service.appsettings.json"), true, false)
                                    .Build();

        IConfigurationSection serviceOptionsSection = config.GetSection("ServiceOptions");

        // When the section is absent, the defaults from ServiceOptions are used, for example Name
        // "Generic RENLAREL" and WatchdogSeconds 60.
        ServiceOptions options = serviceOptionsSection.Exists()
            ? serviceOptionsSection.Get<ServiceOptions>()
            : new ServiceOptions();

        if (string.IsNullOrEmpty(options.Environment))
            options.Environment = "Production";

        this.serviceOptions = options;
    }

    /// <summary>
    /// During Initialize the logger is built before ServiceName is assigned, so at that point this
    /// returns serviceOptions.Name.
    /// </summary>
    private string GetServiceName()
    {
        // ServiceName not in Constructor resolved !
        if (!String.IsNullOrEmpty(base.ServiceName))
            return base.ServiceName;
        else
            return this.serviceOptions.Name;
    }

    private void InitializeLogger()
    {
        string serviceName = this.GetServiceName();

        var loggerFactory = LoggerFactory.Create(builder =>
        {
            // Event log entries are written under a source equal to the service name.
            var config = new EventLogSettings
            {
                LogName = String.Empty, // in CustomAction we cannot define Log with MessageResourceFile (see EventLogInstaller:OnAfterInstall), it seems that in service we can do both together
                // we filter by Source 
                SourceName = serviceName
            };

            builder.AddEventLog(config);
        });

        this.logger = loggerFactory.CreateLogger<ServiceManager>();
    }

    private void InitializeWebHost()
    {
        // Only the first configured URL is used for the ping address. An empty list throws
        // InvalidOperationException.
        this.baseUrl = Utils.ParseRENLARELAppUrl(new Uri(this.serviceOptions.Urls.First()));

        string webAppDirPath = Path.Combine(this.baseInstallDirInfo.FullName, "web");

        this.webHost = new System.Diagnostics.Process();

        // The executable name is "RENLAREL.exe" on Windows and "RENLAREL" elsewhere. The working
        // directory is the web folder, so relative paths in the web app resolve there.
        this.webHost.StartInfo = new System.Diagnostics.ProcessStartInfo(Path.Combine(webAppDirPath, OperatingSystem.IsWindows() ? "RENLAREL.exe" : "RENLAREL"))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = webAppDirPath
        };
        // ArgumentList passes each value as a single argument, so a name or path that contains
        // spaces needs no manual quoting.
        this.webHost.StartInfo.ArgumentList.Add($"--serviceName={this.serviceOptions.Name}");
        this.webHost.StartInfo.ArgumentList.Add($"--programDataPath={this.programDataPath}");

        this.isWebHostInitialized = true;
    }

    /// <summary>
    /// Searches the LocalMachine personal store for the certificate whose thumbprint equals
    /// CertificateThumbprint under ordinal, case-sensitive Equals. It returns null when none
    /// matches.
    /// </summary>
    private System.Security.Cryptography.X509Certificates.X509Certificate2 GetCertificate()
    {
        System.Security.Cryptography.X509Certificates.X509Certificate2 certificate = null;

        using (System.Security.Cryptography.X509Certificates.X509Store cstore = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreName.My, System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine))
        {
            cstore.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadOnly);

            foreach (System.Security.Cryptography.X509Certificates.X509Certificate2 cert in cstore.Certificates)
            {
                if (cert.Thumbprint.Equals(this.serviceOptions.CertificateThumbprint))
                {
                    certificate = cert;
                    break;
                }
            }

            cstore.Close();
        }

        return certificate;
    }

    /// <summary>
    /// The options must be loaded before the logger, because the logger's event source name comes
    /// from the options Name. ServiceName is assigned last.
    /// </summary>
    private void Initialize(string pDataPath)
    {
        this.programDataPath = pDataPath;

        this.CanStop = true;

        this.InitializeServiceOptions();

        this.InitializeLogger();

        this.logger.LogInformation("Service options: " + JsonSerializer.Serialize(this.serviceOptions));

        this.logger.LogInformation($"BaseInstallDir: {this.baseInstallDirInfo}");
        this.logger.LogInformation("ProgramDataPath: " + this.programDataPath);

        // Set the ServiceName property of the service.
        this.ServiceName = this.serviceOptions.Name;
    }

    /// <summary>
    /// Reports the not-initialized and cancelled cases as a failed Result instead of throwing.
    /// Callers pass a new, uncancelled source, so in practice the outcome depends on
    /// isWebHostInitialized and on Process.Start. Process.Start throws rather than returning false
    /// when the executable cannot be found.
    /// </summary>
    private Result<string> StartWebServerAsync(CancellationTokenSource cts)
    {
        Result<string> result;

        CancellationToken ct = cts.Token;

        if (!ct.IsCancellationRequested && this.isWebHostInitialized)
        {
            bool startStatus = this.webHost.Start();

            if (!startStatus)
            {
                result = new Result<string>("Failed to start web server.");

                cts.Cancel();
            }
            else
            {
                // read the redirected output (and drop it): a full pipe would block the web app, which logs to its file too
                this.webHost.BeginOutputReadLine();
                this.webHost.BeginErrorReadLine();
                result = new Result<string>() { Success = true };
            }
        }
        else
        {
            if (ct.IsCancellationRequested)
                result = new Result<string>("Webserver start canceled.");
            else
                result = new Result<string>("WebHost is not initialized. Could not start web server.");
        }

        return result;
    }

    /// <summary>
    /// Kill(true) also kills the child processes of the web app, and WaitForExit then blocks with
    /// no timeout until the process has exited. The Process is disposed afterwards, so a restart
    /// must create a new one.
    /// </summary>
    private Result<string> StopWebServerAsync(CancellationTokenSource cts)
    {
        Result<string> result;

        CancellationToken ct = cts.Token;

        if (!ct.IsCancellationRequested && this.isWebHostInitialized)
        {
            webHost.Kill(true);

            webHost.WaitForExit();
            webHost.Dispose();

            result = new Result<string> { Success = true };
        }
        else
        {
            if (ct.IsCancellationRequested)
                result = new Result<string>("Webserver stop canceled.");
            else
                result = new Result<string>("WebHost is not initialized. Could not stop web server.");
        }

        return result;
    }

    #endregion
}
