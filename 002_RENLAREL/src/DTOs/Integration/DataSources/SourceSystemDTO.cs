namespace RENLAREL.DTOs.Integration.DataSources
{
    #pragma warning disable CS1591
    /// <summary>
    /// Liste von allen Source Systems (SYS_DATA_SOURCE)
    /// </summary>
    public class SourceSystemDTO
    {
        /// <summary>
        /// SourceType is a free string, not an enum, so its values are not restricted here.
        /// </summary>
        public string Name { get; set; }
        public string ShortName { get; set; }
        public string SourceType { get; set; }
    }
}
