// Stand-in for DevExpress Dashboard (not served): the configurator holds the storage, connection provider and
// event handlers it is given; no dashboard is rendered, so nothing raises the events.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using DevExpress.DashboardCommon;
using DevExpress.DataAccess.ConnectionParameters;
using DevExpress.DataAccess.Web;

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

#pragma warning disable CS0067 // Raised by the dashboard renderer, which this stand-in does not have.
        public event EventHandler<ConfigureDataConnectionWebEventArgs> ConfigureDataConnection;

        public event EventHandler<CustomParametersWebEventArgs> CustomParameters;
#pragma warning restore CS0067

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
