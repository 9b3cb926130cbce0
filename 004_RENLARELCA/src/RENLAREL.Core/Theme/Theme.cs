/*
 * Serializable branding and logging options carried inside Settings and read from the session's
 * Theme JSON. The only constructor takes every value, so deserializers must bind its parameters by
 * name. LoggingServiceEnabled is nullable, so an absent setting stays distinct from false.
 */
using System;

namespace RENLAREL.Core.Theme
{
    [Serializable]
    public class Theme
    {
        public Theme(string logo, string favicon, string themeColor, string sidebarUrl, bool? loggingServiceEnabled, string loggingServiceUrl)
        {
            this.Logo = logo;
            this.Favicon = favicon;
            this.ThemeColor = themeColor;
            this.SidebarUrl = sidebarUrl;
            this.LoggingServiceEnabled = loggingServiceEnabled;
            this.LoggingServiceUrl = loggingServiceUrl;
        }

        public string Logo { get; set; }
        public string Favicon { get; set; }
        public string ThemeColor { get; set; }
        public string SidebarUrl { get; set; }
        public bool? LoggingServiceEnabled { get; set; }
        public string LoggingServiceUrl { get; set; }
    }
}
