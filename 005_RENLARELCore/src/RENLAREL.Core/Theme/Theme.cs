/*
 * Holds branding settings (logo, favicon, theme colour and sidebar URL) and logging-service
 * settings. The enabled flag is nullable so it can be absent. The constructor assigns every
 * property.
 */
using System;

namespace RENLAREL.Core.Theme
{
    [Serializable]
    public class Theme
    {

        public string Logo { get; set; }

        public string Favicon { get; set; }

        public string ThemeColor { get; set; }

        public string SidebarUrl { get; set; }

        public bool? LoggingServiceEnabled { get; set; }

        public string LoggingServiceUrl { get; set; }

        public Theme(string logo, string favicon, string themeColor, string sidebarUrl, bool? loggingServiceEnabled, string loggingServiceUrl)
        {
            Logo = logo;
            Favicon = favicon;
            ThemeColor = themeColor;
            SidebarUrl = sidebarUrl;
            LoggingServiceEnabled = loggingServiceEnabled;
            LoggingServiceUrl = loggingServiceUrl;
        }
    }
}
