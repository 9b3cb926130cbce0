/*
 * Application settings: version, hosting and authentication flags, service name, title and theme
 * color.
 */
namespace RENLAREL.Models
{
    public class AppData
    {
        public string AppVersion { get; set; }
        public bool IsHostedOnAzure { get; set; }
        public bool WindowsAuthentication { get; set; }
        public string ServiceName { get; set; }
        public string Title { get; set; }
        public string ThemeColor { get; set; }
    }
}
