/*
 * Describes a data source by ID, name and source type. All three strings are set by the
 * constructor and stay writable through public setters.
 */
namespace RENLAREL.DTOs.Integration.DataSources
{
    #pragma warning disable CS1591

    public class SimpleDataSourceDTO
    {
        public string DataSourceID { get; set; }
        public string DataSourceName { get; set; }
        public string SourceType { get; set; }

        public SimpleDataSourceDTO(string dataSourceID, string dataSourceName, string sourceType)
        {
            DataSourceID = dataSourceID;
            DataSourceName = dataSourceName;
            SourceType = sourceType;
        }
    }
}
