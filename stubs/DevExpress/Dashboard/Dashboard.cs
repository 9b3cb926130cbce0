// Stand-in for DevExpress Dashboard (not served): the configurator holds the storage, connection provider and
// event handlers it is given, and the dashboard controller base hands the requests to them: the storage's dashboards,
// the connection names, and a data connection as ConfigureDataConnection and CustomParameters leave it. No dashboard is
// rendered and no query runs: those requests answer 501.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using DevExpress.DashboardCommon;
using DevExpress.DashboardWeb;
using DevExpress.DataAccess.ConnectionParameters;
using DevExpress.DataAccess.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace DevExpress.DashboardCommon
{
    public class DashboardParameter
    {
        public DashboardParameter(string name, Type type, object value)
        {
            this.Name = name;
            this.Type = type;
            this.Value = value;
        }

        public string Name { get; set; }

        public Type Type { get; set; }

        public object Value { get; set; }
    }
}

namespace DevExpress.DashboardWeb
{
    public class DashboardInfo
    {
        public string ID { get; set; }

        public string Name { get; set; }
    }

    /// <summary>
    /// Where dashboards (XML documents) are kept.
    /// </summary>
    public interface IEditableDashboardStorage
    {
        /// <returns>The new dashboard's ID.</returns>
        string AddDashboard(XDocument dashboard, string dashboardName);

        IEnumerable<DashboardInfo> GetAvailableDashboardsInfo();

        XDocument LoadDashboard(string dashboardID);

        void SaveDashboard(string dashboardID, XDocument dashboard);
    }

    public class ConfigureDataConnectionWebEventArgs : EventArgs
    {
        public ConfigureDataConnectionWebEventArgs(string connectionName, DataConnectionParametersBase connectionParameters)
        {
            this.ConnectionName = connectionName;
            this.ConnectionParameters = connectionParameters;
        }

        public string ConnectionName { get; }

        public DataConnectionParametersBase ConnectionParameters { get; set; }
    }

    public class CustomParametersWebEventArgs : EventArgs
    {
        public IList<DashboardParameter> Parameters { get; } = new List<DashboardParameter>();
    }

    public class DashboardConfigurator
    {
        private IEditableDashboardStorage dashboardStorage;
        private IDataSourceWizardConnectionStringsProvider connectionStringsProvider;

        public event EventHandler<ConfigureDataConnectionWebEventArgs> ConfigureDataConnection;

        public event EventHandler<CustomParametersWebEventArgs> CustomParameters;

        internal IEditableDashboardStorage DashboardStorage => this.dashboardStorage;

        internal IDataSourceWizardConnectionStringsProvider ConnectionStringsProvider => this.connectionStringsProvider;

        /// <summary>
        /// The provider's parameters of the named connection as <see cref="ConfigureDataConnection"/> leaves them, and the
        /// dashboard parameters <see cref="CustomParameters"/> gives.
        /// </summary>
        internal (DataConnectionParametersBase Connection, IList<DashboardParameter> Parameters) GetDataConnection(string connectionName)
        {
            var connection = new ConfigureDataConnectionWebEventArgs(connectionName, this.connectionStringsProvider.GetDataConnectionParameters(connectionName));
            this.ConfigureDataConnection?.Invoke(this, connection);
            var parameters = new CustomParametersWebEventArgs();
            this.CustomParameters?.Invoke(this, parameters);
            return (connection.ConnectionParameters, parameters.Parameters);
        }

        public void SetDashboardStorage(IEditableDashboardStorage storage)
        {
            this.dashboardStorage = storage ?? throw new ArgumentNullException(nameof(storage));
        }

        public void SetConnectionStringsProvider(IDataSourceWizardConnectionStringsProvider provider)
        {
            this.connectionStringsProvider = provider ?? throw new ArgumentNullException(nameof(provider));
        }
    }
}

namespace DevExpress.DashboardAspNetCore
{
    /// <summary>
    /// Serves the dashboard requests under the derived controller's route from the request's configurator: the storage's
    /// dashboards (<c>dashboards</c>, <c>dashboards/{id}</c>; a layout is the XML body), the data source wizard's
    /// connection names (<c>connections</c>) and a data connection (<c>connections/{name}</c>); anything else answers 501.
    /// </summary>
    public abstract class DashboardController : Controller
    {
        protected DashboardController(DashboardConfigurator configurator)
        {
            this.Configurator = configurator;
        }

        protected DashboardConfigurator Configurator { get; }

        [HttpGet("dashboards")]
        public IActionResult GetDashboards() => this.Ok(this.Configurator.DashboardStorage.GetAvailableDashboardsInfo());

        [HttpGet("dashboards/{id}")]
        public IActionResult LoadDashboard(string id) => this.Content(this.Configurator.DashboardStorage.LoadDashboard(id).ToString(), "application/xml");

        [HttpPost("dashboards")]
        public async Task<IActionResult> AddDashboard([FromQuery] string name) =>
            this.Ok(this.Configurator.DashboardStorage.AddDashboard(await XDocument.LoadAsync(this.Request.Body, LoadOptions.None, this.HttpContext.RequestAborted), name));

        [HttpPut("dashboards/{id}")]
        public async Task<IActionResult> SaveDashboard(string id)
        {
            this.Configurator.DashboardStorage.SaveDashboard(id, await XDocument.LoadAsync(this.Request.Body, LoadOptions.None, this.HttpContext.RequestAborted));
            return this.Ok();
        }

        [HttpGet("connections")]
        public IActionResult GetConnections() => this.Ok(this.Configurator.ConnectionStringsProvider.GetConnectionDescriptions());

        [HttpGet("connections/{name}")]
        public IActionResult GetDataConnection(string name)
        {
            var (connection, parameters) = this.Configurator.GetDataConnection(name);
            return this.Ok(new { ConnectionName = name, ConnectionParameters = connection, Parameters = parameters.ToDictionary(p => p.Name, p => p.Value) });
        }

        [Route("{**request}")]
        public IActionResult NotRendered() => this.StatusCode(StatusCodes.Status501NotImplemented,
            "The dashboard is not available: the DevExpress stand-in runs no query and renders nothing.");
    }
}
