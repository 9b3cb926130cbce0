/*
 * Builds a DevExpress dashboard configurator whose storage, data-source wizard connections and
 * runtime connection strings all depend on the current HTTP request. The wizard sees one
 * connection named "Database". When a dashboard opens it, the connection string comes from the
 * configuration service for the request's "server" route value. At connection time, custom
 * connection strings have every value equal to "Database" replaced with the "cluster" route value.
 * Each dashboard also gets a "LoggedUser" parameter holding the requesting user's identity name.
 */
using System;
using System.Data.Common;
using System.Linq;
using DevExpress.DashboardCommon;
using DevExpress.DataAccess.ConnectionParameters;
using DevExpress.DataAccess.Web;
using DevExpress.DashboardWeb;
using Microsoft.AspNetCore.Http;

namespace RENLAREL.Services.Dashboard
{
    public class CustomDataSourceWizardConnectionStringsProvider : IDataSourceWizardConnectionStringsProvider
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly Reports.IDataConnectionParametersBase _dataConnectionParameters;
        private readonly IConfigurationService _configurationService;

        public CustomDataSourceWizardConnectionStringsProvider(IHttpContextAccessor httpContextAccessor, Reports.IDataConnectionParametersBase dataConnectionParameters, IConfigurationService configurationService)
        {
            _httpContextAccessor = httpContextAccessor;
            _dataConnectionParameters = dataConnectionParameters;
            _configurationService = configurationService;
        }

        /// <summary>
        /// The single key is both the stored name and the display text; it is the name that later
        /// arrives in GetDataConnectionParameters.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> GetConnectionDescriptions()
        {
            return new System.Collections.Generic.Dictionary<string, string>
            {
                { "Database", "Database" }
            };
        }

        public DataConnectionParametersBase GetDataConnectionParameters(string name)
        {
            // With no request, or no "server" route value, this falls back to an empty string
            // rather than null, so the configuration lookup always gets a non-null server.
            string server = _httpContextAccessor.HttpContext?.Request?.RouteValues["server"] as string ?? string.Empty;
            string connectionString = _configurationService.GetConnectionString(server, name);
            return _dataConnectionParameters.GetMSSQLConnectionParameters(connectionString);
        }
    }

    public class DashboardConfiguratorService : IDashboardConfiguratorService
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly Reports.IDataConnectionParametersBase _dataConnectionParameters;
        private readonly IDashboardService _dashboardService;
        private readonly IConfigurationService _configurationService;

        public DashboardConfiguratorService(
            IHttpContextAccessor httpContextAccessor,
            Reports.IDataConnectionParametersBase dataConnectionParameters,
            IDashboardService dashboardService,
            IConfigurationService configurationService)
        {
            _httpContextAccessor = httpContextAccessor;
            _dataConnectionParameters = dataConnectionParameters;
            _dashboardService = dashboardService;
            _configurationService = configurationService;
        }

        /// <summary>
        /// Each call creates a new configurator with new handlers; nothing here is cached between
        /// calls.
        /// </summary>
        public DashboardConfigurator RegisterDashboardConfigurator()
        {
            DashboardConfigurator configurator = new DashboardConfigurator();

            var storage = new DashboardStorage(_httpContextAccessor, _dashboardService);
            configurator.SetDashboardStorage(storage);

            var connectionStringsProvider = new CustomDataSourceWizardConnectionStringsProvider(
                _httpContextAccessor, _dataConnectionParameters, _configurationService);
            configurator.SetConnectionStringsProvider(connectionStringsProvider);

            configurator.ConfigureDataConnection += (_, e) =>
            {
                // An empty cluster, whether the route value is missing or blank, leaves the
                // connection string untouched.
                string cluster = _httpContextAccessor.HttpContext?.Request?.RouteValues["cluster"] as string ?? string.Empty;

                // Only custom-string connection parameters are rewritten; every other parameter
                // type passes through unchanged.
                if (e.ConnectionParameters is CustomStringConnectionParameters connectionParameters && !string.IsNullOrEmpty(cluster))
                {
                    connectionParameters.ConnectionString = ReplaceDatabasePlaceholder(connectionParameters.ConnectionString, cluster);
                }
            };

            configurator.CustomParameters += (_, e) =>
            {
                // The value is the identity name of the user on the request being served, so a
                // dashboard sees whoever opened it.
                e.Parameters.Add(new DashboardParameter("LoggedUser", typeof(string), _httpContextAccessor.HttpContext.User.Identity.Name));
            };

            return configurator;
        }

        /// <summary>
        /// Parses the string into key/value pairs and swaps any value exactly equal to "Database"
        /// (ordinal, case-sensitive) for the cluster name. For example, "Data Source=s1;Initial
        /// Catalog=Database" with cluster "C7" gets its catalog set to "C7". A key named Database
        /// with some other value is not touched.
        /// </summary>
        private static string ReplaceDatabasePlaceholder(string connectionString, string cluster)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            bool replaced = false;
            // Keys are copied into a list first because assigning to the builder while enumerating
            // its live Keys collection would change the collection mid-loop.
            foreach (string key in builder.Keys.Cast<string>().ToList())
            {
                if (string.Equals(builder[key] as string, "Database", StringComparison.Ordinal))
                {
                    builder[key] = cluster;
                    replaced = true;
                }
            }
            // If nothing matched, the caller's original text is returned instead of the builder's
            // re-serialised form.
            return replaced ? builder.ConnectionString : connectionString;
        }
    }
}
