/*
 * Sets up the ASP.NET Core host by registering options, application services, HTTP clients and
 * authentication, then building the request pipeline. One configuration flag, read in the
 * constructor, chooses between Windows authentication and an IdentityServer setup that uses SQL
 * Server stores and bearer tokens, and several setup methods branch on it. ConfigureServices runs
 * before Configure. Configure takes scheduler and configuration services from the container, wires
 * middleware, SignalR hubs, a single-page-app fallback and static files, and starts the schedulers
 * last. The development environment adds Swagger, CORS for a local front end, relaxed cookie
 * SameSite values and an optional forced user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading.Tasks;
using IdentityServer8.EntityFramework.Options;
using IdentityServer8.Configuration;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.OData;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;
using System.IO.Abstractions;
using RENLAREL.Middlewares;
using RENLAREL.Hubs;
using RENLAREL.Services;
using RENLAREL.Services.Schedulers.PipelineScheduler;
using RENLAREL.Services.Schedulers;
using RENLAREL.Services.Schedulers.EmailScheduler;
using IdentityServer8;
using RENLAREL.Models.AppConfiguration;
using RENLAREL.IdentityServer;
using RENLAREL.IdentityServer.Services;
using RENLAREL.Services.Integration.Pipelines;
using RENLAREL.Services.Integration.Pipelines.PipelineHandler;
using RENLAREL.Services.Integration.DataSources;
using RENLAREL.Services.Emails;
using RENLAREL.Services.License;
using RENLAREL.Services.ApiLog;
using RENLAREL.Services.Integration;
using RENLAREL.Services.Integration.BulkLoad;
using RENLAREL.Services.AzureStorage;
using RENLAREL.Services.Integration.Companies;
using RENLAREL.Services.Sidebar;
using RENLAREL.Services.DatabaseSettings;
using RENLAREL.Services.Encryption;
using RENLAREL.Services.Cache;
using RENLAREL.Authorization.Extensions;
using RENLAREL.Services.ApplicationLog;
using RENLAREL.Services.WindowsLog;
using RENLAREL.Services.Excel;
using RENLAREL.Services.Parameters;
using RENLAREL.OData.Extensions;
using RENLAREL.Extensions.WritableOptions;
using RENLAREL.Services.Hubs;
using IdentityModel.AspNetCore.OAuth2Introspection;
using System.Net;
using System.Net.Http;
using RENLAREL.Flexmonster;
using RENLAREL.Flexmonster.DataStorages;
using Microsoft.AspNetCore.SignalR;
using RENLAREL.Services.Planning;
using RENLAREL.Services.Planning.PDT.Generators;
using RENLAREL.Services.Planning.PDT;
using RENLAREL.Services.Planning.PDT.PowerLoader;
using RENLAREL.Flexmonster.Parsers;
using RENLAREL.OData.Filters.Action;
using RENLAREL.IdentityServer.Extensions;
using DevExpress.AspNetCore;
using DevExpress.DataAccess.Web;
using DevExpress.XtraReports.Web.Extensions;
using RENLAREL.Services.Reports;
using RENLAREL.Services.Dashboard;
using RENLAREL.Helpers;

namespace RENLAREL
{
    public class Startup
    {
        /// <summary>
        /// Configuration root passed in by the host. Every section this class reads comes from it,
        /// including AppConfiguration and its CoreSettings, IdentityServerConfig and ProxySettings
        /// subsections.
        /// </summary>
        public IConfiguration Configuration { get; }
        /// <summary>
        /// Environment that the setup methods check to switch development-only behaviour: CORS,
        /// Swagger, cookie SameSite values, HTTPS metadata and the forced user.
        /// </summary>
        public IWebHostEnvironment HostingEnvironment { get; }

        /// <summary>
        /// This field is used to determine what authentication method should be used. 
        /// </summary>
        private readonly bool WindowsAuthentication = true;

        public Startup(IConfiguration configuration, IWebHostEnvironment env)
        {
            Configuration = configuration;
            HostingEnvironment = env;
            // GetValue<bool> returns false when the key is absent, so a missing setting overrides
            // the field's true initializer and selects the IdentityServer path. The flag is then
            // fixed for the life of this instance.
            WindowsAuthentication = Configuration.GetValue<bool>("AppConfiguration:CoreSettings:WindowsAuthentication");
        }
        
        /// <summary>
        /// Order matters here. ConfigureIdentityServer registers ASP.NET Identity and
        /// IdentityServer before AddAuth adds the bearer scheme and the default policy. Both read
        /// the same WindowsAuthentication flag, so they always agree on the mode.
        /// </summary>
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddHttpContextAccessor();
            AddCors(services);
            AddResponseCompression(services);
            AddConfiguration(services);
            AddServices(services);
            ConfigureHttpClient(services);
            ConfigureIdentityServer(services);
            AddAuth(services);

            SettingsConfigurationHelper.ConfigureFlexmonsterOptions(services, Configuration);

            services.AddControllersWithViews()
                    .AddRenlarelOData()
                    .AddNewtonsoftJson(options =>
                    {
                        // Added this to support flexmonster queries
                        options.SerializerSettings.Converters.Add(new RENLAREL.Flexmonster.JsonConverters.ValuesJsonConverter());
                        options.SerializerSettings.Converters.Add(new RENLAREL.Flexmonster.JsonConverters.ColumnTypeJsonConverter());
                    });

            // With SizeLimit set, every entry added to this memory cache has to declare a Size,
            // and the sizes of all entries together are capped at 100 units.
            services.AddMemoryCache(options =>
            {
                options.SizeLimit = 100;
            });

            // Add services needed to Swagger documentation
            services.AddSwaggerGen();

            // The hubs that use this SignalR registration are mapped to their URLs in Configure.
            services.AddSignalR().AddJsonProtocol();
        }

        /// <summary>
        /// The extra parameters are resolved from the container, so they depend on registrations
        /// made in ConfigureServices. Middleware order below is the order a request passes through:
        /// compression, routing, error handling, auth, endpoints, then the 404 fallback and static
        /// files, which only see requests that no endpoint handled.
        /// </summary>
        public void Configure(
            IApplicationBuilder app,
            IWebHostEnvironment env,
            IOptionsSnapshot<CoreSettings> coreSettings,
            IPipelineSchedulerFactory pipelineSchedulerFactory,
            IEmailScheduler emailScheduler,
            IConfigurationService configurationService)
        {
            // Registered first so that responses from every later component, including static
            // files and the index.html fallback, can be gzip-compressed.
            app.UseResponseCompression();

            // Use Swagger if in development mode
            if (env.IsDevelopment())
            {
                app.UseSwagger();
                app.UseSwaggerUI();
                app.UseDeveloperExceptionPage();
                // UseCors is added only in development, matching AddCors, which registers the
                // default policy only there.
                app.UseCors();
            }

            app.UseODataRouteDebug();
            app.UseRouting();
            // Placed after UseRouting, so it wraps the auth middleware, the endpoints, the
            // fallback and static files, but not routing itself.
            app.UseMiddleware<ErrorHandlingMiddleware>();

            // Use IdentityServer endpoints if IdentityServer authentication is used
            if (!WindowsAuthentication)
            {
                // Adds the IdentityServer protocol endpoints. Its services exist only because
                // ConfigureIdentityServer registered them under the same flag.
                app.UseIdentityServer();
            }

            // Force user login in dev environment
            if (env.IsDevelopment())
            {
                // Added ahead of UseAuthentication and UseAuthorization, so the injected principal
                // is already on the context when they run.
                ForceUserLogin(app, coreSettings);
            }

            app.UseDashboardAuthorization();
            app.UseAuthentication();
            app.UseAuthorization();

            // Use this configuration when authentication method is Windows
            if (WindowsAuthentication)
            {
                // Added only in Windows mode, after authorization and before the endpoints.
                app.UseMiddleware<NtlmAllowAnonymousMiddleware>();
            }

            // MapDefaultControllerRoute maps the {controller=Home}/{action=Index}/{id?} pattern.
            // The three hubs listen at fixed paths that clients connect to.
            app.UseEndpoints(endpoints =>
            {
                endpoints.MapDefaultControllerRoute();
                endpoints.MapHub<MaintenanceHub>("/maintenancehub");
                endpoints.MapHub<PDTHub>("/pdthub");
                endpoints.MapHub<PipelineLogHub>("/pipelineloghub");
            });

            // Single-page-app fallback: when the rest of the pipeline ends with a 404, the path is
            // rewritten to /index.html and the pipeline runs again, so the static file middleware
            // returns the client page and the front end handles its own routes. For example, GET
            // /pipelines/12 matches no endpoint or file, ends in 404, and the second pass serves
            // index.html. Requests that matched an endpoint never reach this component, because
            // the endpoint middleware ends the pipeline for them.
            app.Use(async (context, next) =>
            {
                await next();
                if (context.Response.StatusCode == 404)
                {
                    context.Request.Path = "/index.html";
                    await next();
                }
            });

            // Static files come after the fallback so they serve both ordinary file requests and
            // the rewritten /index.html.
            UseStaticFiles(app, env);

            // Schedulers start last, once the pipeline is built, using the services resolved for
            // Configure.
            InitializeSchedulers(coreSettings, configurationService, pipelineSchedulerFactory, emailScheduler);
        }

        /// <summary>
        /// A CORS policy is registered only in development. The default policy admits one local
        /// front-end origin with any method and header and allows credentials, which CORS permits
        /// only alongside explicit origins, never a wildcard.
        /// </summary>
        private void AddCors(IServiceCollection services)
        {
            if (!HostingEnvironment.IsDevelopment())
            {
                return;
            }

            services.AddCors(options =>
            {
                options.AddDefaultPolicy(builder =>
                {
                    builder.WithOrigins("http://localhost:4200").AllowAnyMethod().AllowAnyHeader().AllowCredentials();
                });
            });
        }
        /// <summary>
        /// Gzip at the Optimal level is the only provider, because adding any provider replaces the
        /// default provider set. EnableForHttps turns on compression for HTTPS responses, which are
        /// otherwise excluded.
        /// </summary>
        private void AddResponseCompression(IServiceCollection services)
        {
            services.Configure<GzipCompressionProviderOptions>(options =>
            {
                options.Level = CompressionLevel.Optimal;
            });

            services.AddResponseCompression(options =>
            {
                options.EnableForHttps = true;
                options.Providers.Add<GzipCompressionProvider>();
            });
        }
        private void AddConfiguration(IServiceCollection services)
        {
            // Binds the whole AppConfiguration section through ConfigureWritable, with
            // appsettings.user.json as its file name. The Configure calls below bind subsections
            // of the same section to their own option types, so those types read the same keys.
            services.ConfigureWritable<AppConfiguration>(Configuration.GetSection("AppConfiguration"), "appsettings.user.json");

            services.Configure<CoreSettings>(Configuration.GetSection("AppConfiguration:CoreSettings"));
            services.Configure<IdentityServerConfig>(Configuration.GetSection("AppConfiguration:IdentityServerConfig"));
            services.Configure<ExternalLicenses>(Configuration.GetSection("AppConfiguration:ExternalLicenses"));
            services.Configure<EmailConfig>(Configuration.GetSection("AppConfiguration:EmailConfig"));
        }
        private void AddServices(IServiceCollection services)
        {
            // Keyed resolver for pipeline step services: each call opens a new scope and resolves
            // the concrete class for the key, so a step's scoped dependencies are not shared with
            // the caller. Keys are compared case-sensitively. For example, "Sap" gives a
            // SapProcessService, while "sap" or any unlisted key throws KeyNotFoundException. Each
            // concrete class is registered as transient further down, since GetService returns
            // null for an unregistered class.
            services.AddTransient<Func<string, IProcessService>>(serviceProvider => key =>
            {
                return key switch
                {
                    "EtlSql" => serviceProvider.CreateScope().ServiceProvider.GetService<EtlSqlProcessService>(),
                    "Sap" => serviceProvider.CreateScope().ServiceProvider.GetService<SapProcessService>(),
                    "SqlExecution" => serviceProvider.CreateScope().ServiceProvider.GetService<SqlExecutionStepService>(),
                    "Agent" => serviceProvider.CreateScope().ServiceProvider.GetService<AgentProcessService>(),
                    "SqlDataTransfer" => serviceProvider.CreateScope().ServiceProvider.GetService<SqlDataTransferService>(),
                    "PentahoJob" => serviceProvider.CreateScope().ServiceProvider.GetService<PentahoJobStepService>(),
                    "Powerload" => serviceProvider.CreateScope().ServiceProvider.GetService<PowerloadStepService>(),
                    "FileImport" => serviceProvider.CreateScope().ServiceProvider.GetService<FileImportService>(),
                    "DatevImport" => serviceProvider.CreateScope().ServiceProvider.GetService<DatevImportStepService>(),
                    "PowerShellScript" => serviceProvider.CreateScope().ServiceProvider.GetService<PowerShellScriptProcessService>(),
                    "Email" => serviceProvider.CreateScope().ServiceProvider.GetService<EmailProcessService>(),
                    "Container" => serviceProvider.CreateScope().ServiceProvider.GetService<ContainerStepService>(),
                    _ => throw new KeyNotFoundException()
                };
            });

            services.AddTransient<IStartupUtilsService, StartupUtilsService>();
            services.AddSingleton<IUserRightsCache, UserRightsCache>();
            services.AddRenlarelODataService();
            services.AddScoped<RENLAREL.OData.Services.ODataService>();
            services.AddSingleton<IDbCommandTimeoutCache, DbCommandTimeoutCache>();
            services.AddScoped<ODataBasicAuthActionFilter>();
            services.AddTransient<ISqlBulkCopyExecutor, SqlBulkCopyExecutor>();
            services.AddScoped<IMdbService, MdbService>();
            services.AddSingleton<IFileSystemService, FileSystemService>();
            services.AddSingleton<IExcelService, ExcelService>();
            services.AddSingleton<IUtilsService, UtilsService>();
            services.AddSingleton<IOracleService, OracleService>();
            services.AddSingleton<IOdbcService, OdbcService>();
            services.AddScoped<IEmailScheduler, EmailScheduler>();
            services.AddScoped<IEmailSenderService, EmailSenderService>();
            services.AddScoped<IEmailService, EmailService>();
            services.AddScoped<IOCTLicenseService, RENLARELLicenseService>();
            // The parser is built by hand with both constructor arguments null instead of being
            // constructed by the container.
            services.AddTransient<IParser>(_ => new StoredProcedureParser(null, null));
            services.AddTransient<IDataStorage, DataStorage>();
            services.AddScoped<IExternalLicensesService, ExternalLicensesService>();
            services.AddScoped<IAgentService, AgentService>();
            services.AddScoped<ICompanyService, CompanyService>();
            services.AddScoped<IPipelineScheduleService, PipelineScheduleService>();
            services.AddScoped<IPipelineStepService, PipelineStepService>();
            services.AddScoped<IPipelineService, PipelineService>();
            services.AddScoped<IDataSourceService, DataSourceService>();
            services.AddScoped<IOCTEncryptionProvider, RENLARELEncryptionProvider>();
            services.AddScoped<ISidebarService, SidebarService>();
            services.AddTransient<IGlobalParametersService, GlobalParametersService>();
            services.AddTransient<IContentServerService, ContentServerService>();
            services.AddTransient<IConfigurationService, ConfigurationService>();
            services.AddTransient<IApiLogService, ApiLogService>();
            services.AddTransient<ISystemProcessService, SystemProcessService>();
            services.AddTransient<ISqlDataTransferService, SqlDataTransferService>();
            services.AddTransient<IFileImportService, FileImportService>();
            services.AddTransient<IObjectExplorerService, ObjectExplorerService>();
            services.AddTransient<IAzureStorageService, AzureStorageService>();
            services.AddTransient<IAzureFileStorageService, AzureFileStorageService>();
            services.AddTransient<IAzureBlobStorageService, AzureBlobStorageService>();
            services.AddTransient<IWindowsService, WindowsService>();
            services.AddTransient<IModuleService, ModuleService>();
            services.AddTransient<IConnectorService, ConnectorService>();
            services.AddTransient<ICredentialsService, CredentialsService>();
            services.AddTransient<ISqlDataExtractionService, SqlDataExtractionService>();
            services.AddTransient<IDatevDirectService, DatevDirectService>();
            services.AddTransient<ContainerStepService>();
            services.AddTransient<EmailProcessService>();
            services.AddTransient<PowerShellScriptProcessService>();
            services.AddTransient<DatevImportStepService>();
            services.AddTransient<FileImportService>();
            services.AddTransient<PowerloadStepService>();
            services.AddTransient<PentahoJobStepService>();
            services.AddTransient<SqlDataTransferService>();
            services.AddTransient<AgentProcessService>();
            services.AddTransient<SqlExecutionStepService>();
            services.AddTransient<SapProcessService>();
            services.AddTransient<EtlSqlProcessService>();
            services.AddScoped<ISapService, SapService>();
            services.AddScoped<IProgramDataService, ProgramDataService>();
            services.AddScoped<IApplicationLogService, ApplicationLogService>();
            services.AddScoped<IWindowsLogService, WindowsLogService>();
            services.AddSingleton<IEncryptionService, EncryptionService>();
            services.AddSingleton<IPDTParserService, PDTParserService>();
            services.AddScoped<ITabService, TabService>();
            services.AddScoped<IPropertiesService, PropertiesService>();
            services.AddScoped<IPipelineLogHubService, PipelineLogHubService>();
            // Hub classes are also registered directly: PipelineLogHub and PDTHub as transient,
            // MaintenanceHub as scoped.
            services.AddTransient<PipelineLogHub>();
            services.AddTransient<PDTHub>();
            services.AddScoped<IMaintenanceHubService, MaintenanceHubService>();
            services.AddScoped<MaintenanceHub>();
            services.AddScoped<ITreeViewService, TreeViewService>();
            services.AddTransient<ISqlQueryService, SqlQueryService>();
            services.AddSingleton<IMsSqlService, MsSqlService>();
            services.AddSingleton<IParametersService, ParametersService>();
            services.AddScoped<IAppInfoService, AppInfoService>();
            services.AddScoped<IPowerLoaderService, PowerLoaderService>();
            services.AddSingleton<IHttpContextAccessor, HttpContextAccessor>();
            services.AddSingleton<IHorizontalPDTGenerator, HorizontalPDTGenerator>();
            services.AddSingleton<IVerticalPDTGenerator, VerticalPDTGenerator>();
            services.AddSingleton<ICellGenerator, CellGenerator>();
            services.AddSingleton<IFileValidatorService, FileValidatorService>();
            services.AddScoped<IIconService, IconService>();
            services.AddScoped<IFileService, FileService>();
            services.AddScoped<IBackupService, BackupService>();
            services.AddScoped<IImportExportService, ImportExportService>();
            services.AddTransient<IActionFilterService, ActionFilterService>();
            services.AddTransient<IPipelineValidationService, PipelineValidationService>();
            services.AddScoped<IProductLineService, ProductLineService>();
            services.AddScoped<IFactoryService, FactoryService>();
            services.AddTransient<IProductService, ProductService>();
            services.AddTransient<IUserPreferenceService, UserPreferenceService>();
            services.AddScoped<IPipelineStepLogService, PipelineStepLogService>();
            services.AddTransient<IDataDeletionHandler, DataDeletionHandler>();
            services.AddTransient<IResponseService, ResponseService>();
            services.AddTransient<IPipelineLogTableService, PipelineLogTableService>();
            services.AddTransient<IPipelineLogService, PipelineLogService>();
            services.AddTransient<IProcessParamBuilder, ProcessParamBuilder>();
            services.AddTransient<ITransformationParamBuilder, TransformationParamBuilder>();
            services.AddTransient<IFlexActionService, FlexActionService>();
            services.AddTransient<IActionService, ActionService>();
            services.AddTransient<IFileSystem, AppFileSystem>();
            services.AddTransient<IFormatService, FormatService>();
            services.AddTransient<IListService, ListService>();
            services.AddTransient<IUserService, UserService>();
            services.AddTransient<ITransformationExecutor, TransformationExecutor>();
            services.AddTransient<IEtlExecutorFactory, EtlExecutorFactory>();
            services.AddTransient<IPipelineHandlerFactory, PipelineHandlerFactory>();
            services.AddTransient<IPipelineSchedulerFactory, PipelineSchedulerFactory>();
            services.AddTransient<IDataSourceResolverFactory, DataSourceResolverFactory>();
            // The interface resolves to CachingTimeoutClusterConnector. The plain ClusterConnector
            // is registered separately as a concrete type, so it can also be requested directly.
            services.AddScoped<IClusterConnector, CachingTimeoutClusterConnector>();
            services.AddScoped<ClusterConnector>();
            services.AddTransient<IFileBulkExecutor, FileBulkExecutor>();
            services.AddTransient<IFileBulkLoader, FileBulkLoader>();
            services.AddTransient<IFileFetcher, FileFetcher>();
            services.AddTransient<IProcessParamBuilder, ProcessParamBuilder>();
            services.AddTransient<IRepositoryConnector, RepositoryConnector>();
            services.AddSingleton<IPipelineHandler, PipelineHandler>();
            services.AddSingleton<PipelineHandler>();
            services.AddTransient<IDataSourceResolver, DataSourceResolver>();
            services.AddDevExpressControls();
            services.AddScoped<IReportService, ReportService>();
            services.AddSingleton<IDataConnectionParametersBase, DataConnectionParametersBaseProvider>();
            services.AddScoped<ReportStorageWebExtension, CustomReportStorageWebExtension>();
            services.AddScoped<IConnectionProviderFactory, ReportConnectionProviderFactory>();
            services.AddScoped<IDashboardService, DashboardService>();
            services.AddScoped<IDashboardConfiguratorService, DashboardConfiguratorService>();
            // Registers the object returned by RegisterDashboardConfigurator, under that method's
            // return type, as scoped. Each scope asks the scoped configurator service to produce a
            // new one.
            services.AddScoped(serviceProvider => serviceProvider.GetRequiredService<IDashboardConfiguratorService>().RegisterDashboardConfigurator());
        }
        private void ConfigureHttpClient(IServiceCollection services)
        {
            // Settings are bound once here, so the choice between the proxy and the plain client,
            // and the proxy address, are fixed until the host restarts.
            var proxySettings = Configuration.GetSection("AppConfiguration:ProxySettings").Get<ProxySettings>();

            if (proxySettings.ProxyEnabled)
            {
                // Consumers get this client from IHttpClientFactory under the name "HttpClient".
                // The handler delegate runs whenever the factory creates a new primary handler,
                // not once at startup, so the credential lookup below repeats at those times.
                // Local addresses bypass the proxy.
                services.AddHttpClient("HttpClient")
                    .ConfigurePrimaryHttpMessageHandler(sp =>
                    {
                        var handler = new HttpClientHandler
                        {
                            UseProxy = true,
                            Proxy = new WebProxy(proxySettings.ProxyAddress, BypassOnLocal: true)
                        };

                        if (proxySettings.AuthenticationEnabled)
                        {
                            // The scope keeps the credentials service and its dependencies alive
                            // only for this call. The credentials are looked up under the fixed
                            // key RENLARELProxyCredentials.
                            using var scope = sp.CreateScope();
                            var serviceProvider = scope.ServiceProvider;
                            var credentialsService = serviceProvider.GetService<ICredentialsService>();
                            var credentials = credentialsService.GetCredentials("RENLARELProxyCredentials");

                            // Set up proxy authentication
                            handler.Proxy.Credentials = credentials;
                        }

                        return handler;
                    });
            }
            else
            {
                // Without a proxy the same name is registered with default handler settings, so
                // callers use one name in both cases.
                services.AddHttpClient("HttpClient");
            }
        }
        /// <summary>
        /// Runs only in IdentityServer mode. It registers the identity database context, ASP.NET
        /// Identity, IdentityServer with its operational and configuration stores, and the cookie
        /// and security-stamp settings. All three stores share one SQL Server connection string and
        /// take migrations from this assembly.
        /// </summary>
        private void ConfigureIdentityServer(IServiceCollection services)
        {
            if (WindowsAuthentication)
            {
                return;
            }

            var idsConfig = Configuration.GetSection("AppConfiguration:IdentityServerConfig")?.Get<IdentityServerConfig>();

            var connectionString = idsConfig?.ConnectionString;

            // The one-day lifetime is shared by IdentityServer's authentication cookie, the
            // application cookie and, in development, the external cookie. All of them use sliding
            // expiration, so activity within the window renews them.
            var cookieExpireTimeSpan = TimeSpan.FromDays(1);
            var securityStampValidationInterval = TimeSpan.FromDays(7);

            // A missing section or an empty connection string stops startup here, before any
            // database registration.
            if (string.IsNullOrEmpty(connectionString))
            {
                throw new Exception("Could not find connectionString for IDS Database");
            }

            // Migrations for every context are looked up in the assembly that contains Startup, by
            // its simple name.
            var migrationsAssembly = typeof(Startup).GetTypeInfo().Assembly.GetName().Name;

            // Both the context and its options are registered as scoped.
            services.AddDbContext<RENLARELIdentityDbContext>(builder => builder.UseSqlServer(connectionString, sqlOptions => sqlOptions.MigrationsAssembly(migrationsAssembly))
                                                                          , ServiceLifetime.Scoped
                                                                          , ServiceLifetime.Scoped);

            services.AddIdentity<IdentityUser, IdentityRole>()
                    .AddEntityFrameworkStores<RENLARELIdentityDbContext>();

            // Passwords need at least 8 characters with a digit and an uppercase letter; lowercase
            // letters and symbols are optional. For example, "Harbor77" passes, but "harbor77"
            // fails for lack of an uppercase letter. After 5 failed sign-ins an account, new
            // accounts included, is locked for 10 minutes.
            services.Configure<IdentityOptions>(options =>
            {
                options.Password.RequireDigit = true;
                options.Password.RequiredLength = 8;
                options.Password.RequireNonAlphanumeric = false;
                options.Password.RequireUppercase = true;
                options.Password.RequireLowercase = false;
                options.Lockout.DefaultLockoutTimeSpan = TimeSpan.FromMinutes(10);
                options.Lockout.MaxFailedAccessAttempts = 5;
                options.Lockout.AllowedForNewUsers = true;
            });

            IIdentityServerBuilder builder;
            builder = services.AddIdentityServer(options => 
                {
                    options.Authentication.CookieLifetime = cookieExpireTimeSpan;
                    options.Authentication.CookieSlidingExpiration = true;
                })
                // Configuration and operational store keeps data in the database
                .AddOperationalStore(options =>
                {
                    options.ConfigureDbContext = builder => builder.UseSqlServer(connectionString, sqlOptions => sqlOptions.MigrationsAssembly(migrationsAssembly));
                })
                .AddConfigurationStore(options =>
                {
                    options.ConfigureDbContext = builder => builder.UseSqlServer(connectionString, sqlOptions => sqlOptions.MigrationsAssembly(migrationsAssembly));
                })

                // Use ASP.NET Identity for user store
                .AddAspNetIdentity<IdentityUser>()
                .AddProfileService<IdentityProfileService>() // Profile service to use user claims
                .AddSigningCredential(HostingEnvironment, idsConfig);

            // Config cookie behavior
            builder.Services.ConfigureApplicationCookie(options =>
            {
                // When using identity server, cookies are finiky. We need to set this for local development
                if (HostingEnvironment.IsDevelopment())
                {
                    // Lax lets the application cookie travel with top-level navigations that come
                    // from another site.
                    options.Cookie.SameSite = SameSiteMode.Lax;
                }

                options.ExpireTimeSpan = cookieExpireTimeSpan;
                options.SlidingExpiration = true;
            });

            if (HostingEnvironment.IsDevelopment())
            {
                builder.Services.ConfigureExternalCookie(options =>
                {
                    // See: https://learn.microsoft.com/en-us/aspnet/core/security/samesite?view=aspnetcore-8.0#none
                    // This setting is necessary for logout to work in dev mode, probably because the website is running on another port
                    options.Cookie.SameSite = SameSiteMode.None;
                    options.ExpireTimeSpan = cookieExpireTimeSpan;
                    options.SlidingExpiration = true;
                });
            }

            // Set how often we need to validate the security stamp.
            // This ensures that when a user's password has been changed by an admin, all the other users cookies will no longer be valid after some time
            builder.Services.Configure<SecurityStampValidatorOptions>(o =>
            {
                // With the one-day sliding cookie, an active user's cookie can survive a security
                // stamp change for up to 7 days, until the next validation. An idle user's cookie
                // lapses after one day anyway.
                o.ValidationInterval = securityStampValidationInterval;
            });
        }
        /// <summary>
        /// Sets up authentication and authorization for the selected mode. AddRenlarelAuthorization
        /// is added in both modes.
        /// </summary>
        private void AddAuth(IServiceCollection services)
        {
            if (!WindowsAuthentication)
            {
                var idsConfig = Configuration.GetSection("AppConfiguration:IdentityServerConfig")?.Get<IdentityServerConfig>();

                // "Bearer" becomes the default scheme, and tokens are checked against the
                // configured authority. The issuer must be one of ValidIssuers, and the audience
                // is not checked.
                services
                    .AddAuthentication("Bearer")
                    .AddIdentityServerAuthentication("Bearer", jwtOptions =>
                    {
                        jwtOptions.Authority = idsConfig?.Authority;
                        // This must be set to false in order for the https systerm to determine to use a secure cookie
                        jwtOptions.RequireHttpsMetadata = !HostingEnvironment.IsDevelopment();
                        jwtOptions.TokenValidationParameters = new TokenValidationParameters()
                        {
                            ValidIssuers = idsConfig.ValidIssuers,
                            ValidateAudience = false
                        };
                        // These event handlers rename the name claim and log failures.
                        jwtOptions.Events = GetJwtBearerEvents();
                    });

                // Add external authentication providers
                services.AddExternalIdentityProviders(idsConfig);

                // Adding a Default Policy that forces Authenticated users. 
                // Use [AllowAnonymous] when you do not want this enforced
                services.AddAuthorization(options =>
                {
                    // The policy names Bearer explicitly, so only an identity from a validated
                    // bearer token satisfies it. A cookie identity from ASP.NET Identity does not
                    // count for endpoints that rely on the default policy.
                    options.DefaultPolicy = new AuthorizationPolicyBuilder()
                        .AddAuthenticationSchemes("Bearer")
                        .RequireAuthenticatedUser()
                        .Build();
                });
            }
            else
            {
                // In Windows mode this only sets "Windows" as the default scheme name; none of the
                // token or cookie setup applies.
                services.AddAuthentication("Windows");
            }

            services.AddRenlarelAuthorization();
        }
        /// <summary>
        /// Gets the pipeline scheduler from the factory and passes it, with the email scheduler,
        /// the settings snapshot and the configuration service, to SchedulerStartupService, whose
        /// InitSchedulers starts them. Runs once per Configure call.
        /// </summary>
        private static void InitializeSchedulers(IOptionsSnapshot<CoreSettings> coreSettings, IConfigurationService configurationService, IPipelineSchedulerFactory pipelineSchedulerFactory, IEmailScheduler emailScheduler)
        {
            var pipelineScheduler = pipelineSchedulerFactory.GetPipelineScheduler();

            var schedulerStartupService = new SchedulerStartupService(coreSettings, configurationService, pipelineScheduler, emailScheduler);

            schedulerStartupService.InitSchedulers();
        }
        /// <summary>
        /// For each validated bearer token, copies the value of the short "name" claim into a
        /// second claim of the standard XML-SOAP name type, which ClaimsIdentity reads for Name by
        /// default. Tokens without a "name" claim pass through unchanged. ForceUserLogin uses the
        /// same claim type, so both paths expose the user name the same way.
        /// </summary>
        private Task TokenValidated(Microsoft.AspNetCore.Authentication.JwtBearer.TokenValidatedContext context)
        {
            ClaimsIdentity? ci = (ClaimsIdentity?)context.Principal?.Identity;
            var name = ci.FindFirst("name");

            if (name != null)
            {
                var nameClaim = new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", name.Value);
                ci.AddClaim(nameClaim);
            }

            return Task.CompletedTask;
        }
        /// <summary>
        /// Logs the exception message at Warning through Serilog. It sets no result on the context,
        /// so the handler goes on to report its own failure.
        /// </summary>
        private Task AuthenticationFailed(Microsoft.AspNetCore.Authentication.JwtBearer.AuthenticationFailedContext context)
        {
            var logMsg = "Authentication Failed: " + context.Exception.Message;
            Serilog.Log.Warning(logMsg);

            return Task.CompletedTask;
        }
        /// <summary>
        /// A new events object is built on each call. AddAuth calls this from inside the bearer
        /// options delegate.
        /// </summary>
        private JwtBearerEvents GetJwtBearerEvents()
        {
            var events = new JwtBearerEvents
            {
                OnTokenValidated = TokenValidated,
                OnAuthenticationFailed = AuthenticationFailed,
            };

            return events;
        }
        /// <summary>
        /// Development only: when CoreSettings.ForceUser is non-empty, each request's user is
        /// replaced by a principal that carries that name claim and the authentication type
        /// "Windows", so the app acts as if that user had signed in. An empty or missing value adds
        /// no middleware. The name is read once, when Configure runs.
        /// </summary>
        private void ForceUserLogin(IApplicationBuilder app, IOptionsSnapshot<CoreSettings> coreSettings)
        {
            string name = coreSettings.Value.ForceUser;
            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            app.Use(async (context, next) =>
            {
                // Create a new ClaimsIdentity with a custom authentication type
                var identity = new ClaimsIdentity(new[] { new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", name) }, "Windows");
                context.User = new ClaimsPrincipal(identity);

                await next.Invoke();
            });
        }

        // Invalidate cache so that new index.html is fetched and the newest js files as well
        private void UseStaticFiles(IApplicationBuilder app, IWebHostEnvironment env)
        {
            // Files under wwwroot/IdentityServer are served at /IdentityServer. This is registered
            // before the general static files, so those paths map to that folder.
            app.UseStaticFiles(new StaticFileOptions()
            {
                FileProvider = new PhysicalFileProvider(Path.Combine(env.ContentRootPath, "wwwroot", "IdentityServer")),
                RequestPath = "/IdentityServer"
            });

            // In production the client files come from wwwroot/OCTUI. Elsewhere the file provider
            // stays unset, so the middleware uses the environment's web root.
            var staticFileOptions = new StaticFileOptions();

            if (env.IsProduction())
            {
                staticFileOptions.FileProvider = new PhysicalFileProvider(Path.Combine(env.ContentRootPath, "wwwroot", "OCTUI"));
            }

            // Only the response for /index.html gets no-cache headers. This includes requests
            // rewritten to /index.html by the 404 fallback, because Request.Path already holds the
            // rewritten value by then. Other files keep default caching.
            staticFileOptions.OnPrepareResponse = context =>
            {
                var requestPath = context.Context.Request.Path;
                if (requestPath == "/index.html")
                {
                    context.Context.Response.Headers.Append("Cache-Control", "no-cache, no-store");
                    context.Context.Response.Headers.Append("Expires", "-1");
                }
            };

            app.UseStaticFiles(staticFileOptions);
        }
    }
}
