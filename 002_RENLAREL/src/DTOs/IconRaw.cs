namespace RENLAREL.DTOs
{
    /// <summary>
    /// Class for raw icon
    /// </summary>
    public class IconRaw : IconBase
    {
        /// <summary>
        /// The file content itself; unlike Icon, no path is carried.
        /// </summary>
        public byte[] FileBody { get; set; }
    }
}
