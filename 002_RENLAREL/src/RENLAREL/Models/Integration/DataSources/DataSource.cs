namespace RENLAREL.Models.Integration.DataSources
{
    /// <summary>
    /// A data source as stored in the database (<c>system.spGET_Datasources</c>): its connection values are kept as
    /// (encrypted) JSON and turned into an <see cref="IDataSource"/> by the data source resolver.
    /// </summary>
    public class DataSource
    {
        public string DataSourceID { get; set; }

        public string DataSourceName { get; set; }

        /// <summary>
        /// Kind of source, e.g. MSSQL, ORACLE, ODBC, SAP.
        /// </summary>
        public string SourceType { get; set; }

        /// <summary>
        /// The serialized connection values of the concrete data source.
        /// </summary>
        public string ConnectionValuesJSON { get; set; }
    }
}
