// Stand-in for DevExpress.DataAccess (not served): connection parameters, the SQL connection a report data source
// uses, and the provider interfaces RENLAREL implements. Nothing here opens a connection.
using System;
using System.Collections.Generic;
using DevExpress.DataAccess.ConnectionParameters;
using DevExpress.DataAccess.Sql;
using DevExpress.DataAccess.Wizard.Services;

namespace DevExpress.DataAccess.ConnectionParameters
{
    public abstract class DataConnectionParametersBase
    {
    }

    /// <summary>
    /// Parameters given as one connection string (with an "XpoProvider=" part naming the database kind).
    /// </summary>
    public class CustomStringConnectionParameters : DataConnectionParametersBase
    {
        public CustomStringConnectionParameters(string connectionString)
        {
            this.ConnectionString = connectionString;
        }

        public string ConnectionString { get; set; }
    }
}

namespace DevExpress.DataAccess.Sql
{
    public class SqlDataConnection
    {
        public SqlDataConnection(string name, DataConnectionParametersBase connectionParameters)
        {
            this.Name = name;
            this.ConnectionParameters = connectionParameters ?? throw new ArgumentNullException(nameof(connectionParameters));
        }

        public string Name { get; set; }

        public DataConnectionParametersBase ConnectionParameters { get; set; }
    }
}

namespace DevExpress.DataAccess.Wizard.Services
{
    public interface IConnectionProviderService
    {
        SqlDataConnection LoadConnection(string connectionName);
    }
}

namespace DevExpress.DataAccess.Web
{
    public interface IConnectionProviderFactory
    {
        IConnectionProviderService Create();
    }

    public interface IDataSourceWizardConnectionStringsProvider
    {
        /// <summary>Connection names and their descriptions, as the data source wizard lists them.</summary>
        Dictionary<string, string> GetConnectionDescriptions();

        DataConnectionParametersBase GetDataConnectionParameters(string name);
    }
}
