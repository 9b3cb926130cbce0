using Newtonsoft.Json.Linq;
using RENLAREL.Models.Integration.Companies;

namespace RENLAREL.Models.Integration.DataSources
{
    /// <summary>
    /// A source system that data (and the list of companies) can be fetched from.
    /// </summary>
    public interface IDataSource
    {
        string DataSourceID { get; set; }

        string DataSourceName { get; set; }

        /// <summary>
        /// Kind of source, e.g. MSSQL, ORACLE, ODBC, SAP.
        /// </summary>
        string SourceType { get; }

        /// <summary>
        /// Tries to connect; returns null on success, else the error message.
        /// </summary>
        string TestConnection();

        /// <summary>
        /// The companies (Mandanten) that the source system holds.
        /// </summary>
        Task<IReadOnlyCollection<Company>> GetAllCompaniesAsync(ConnectionCredentials connectionCredentials, string sourceSystemId, string moduleID = null);

        /// <summary>
        /// The connection parameters as JSON.
        /// </summary>
        JObject GetJSONConnectionParam(string dataSourceID);
    }
}
