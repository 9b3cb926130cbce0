/*
 * Names, file names, asset paths and content server addresses that the whole application uses as
 * defaults.
 */
namespace RENLAREL.Constants
{
    public static class Configuration
    {
        public const string CompanyName = "Zenrevex Software";
        public const string DefaultServiceName = "RENLAREL";
        public const string DefaultDevelopmentServiceName = "Development";
        public const string RENLARELLicenseFileName = "RENLAREL.lic";
        /// <summary>
        /// A CSS-style hex colour string.
        /// </summary>
        public const string DefaultIconColor = "#808080";
        public const string DefaultConnectorIconPath = "/assets/images/connector.svg";
        public const string ContentServerUrl = "https://api.zenrevex-software.example";
        /// <summary>
        /// Built at compile time by adding /sidebar to the content server URL.
        /// </summary>
        public const string DefaultSidebarUrlPrefix = ContentServerUrl + "/sidebar";
        public const string DefaultAppName = "RENLAREL";

        /// <summary>
        /// The allowed app names, with the default app name as the first entry.
        /// </summary>
        public static readonly IReadOnlyList<string> AvailableAppNames = new List<string>
        {
            DefaultAppName,
            "CPCE"
        };
    }
}
