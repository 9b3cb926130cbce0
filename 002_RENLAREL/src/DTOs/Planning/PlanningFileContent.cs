namespace RENLAREL.DTOs.Planning
{
    /// <summary>
    /// Planning file content class
    /// </summary>
    public class PlanningFileContent : PlanningFile
    {
        /// <summary>
        /// File content in byte array format
        /// </summary>
        public byte[] FileBody { get; set; }
    }
}
