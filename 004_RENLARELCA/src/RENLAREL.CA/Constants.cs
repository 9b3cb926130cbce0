/*
 * Holds the fixed strings and one flag that the custom action code shares as compile-time
 * constants. These include property names, file, folder and executable names, two license path
 * prefixes, and default branding and service settings.
 */
namespace RENLAREL.Core.CustomAction
{
    /// <summary>
    /// Because every member is const, its value is copied into each assembly that reads it at build
    /// time, so a change here reaches other assemblies only after they are rebuilt.
    /// </summary>
    public static class Constants
    {
        public const string RenlarelMsiProperty = "RenlarelMsi";
        public const string WebAppconfigJsonProperty = "WebAppconfigJson";
        public const string WebAppconfigJsonFileName = "appsettings.user.json";
        public const string ServiceAppconfigJsonProperty = "ServiceAppconfigJson";
        public const string ServiceAppconfigJsonFileName = "service.appsettings.json";
        public const string CompanyName = "Zenrevex Software";
        public const string ProjectName = "RENLAREL";
        public const string MSIFileNameWithoutExt = "setup";
        public const string BaseInstallDirIdProperty = "BaseInstallDirId";
        public const string DeleteProgramDataProperty = "RENLARELDeleteProgramData";
        public const string WebAppDir = "web";
        public const string ServiceAppDir = "service";
        public const string WebAppExeName = "RENLAREL.exe";
        public const string SetupProjectName = "RENLAREL.Setup";
        public const string SetupProjectExeFileName = "RENLAREL.Setup.exe";
        public const string SkeletonJobFileProperty = "Skeleton";
        public const string SkeletonJobFileName = "Skeleton.kjb";
        public const string HomePageFileProperty = "HomePageFile";
        public const string HomePageFileName = "home-page.html";
        public const string LicenseFileName = "RENLAREL.lic";
        /// <summary>
        /// Both license prefixes end with a slash, so any text appended to them becomes the final
        /// path segment without adding a separator.
        /// </summary>
        public const string LicenseServerValidatePathPrefix = "https://api.zenrevex-software.example/license/validate/";
        public const string LicenseServerDownloadPathPrefix = "https://api.zenrevex-software.example/license/download/";
        public const string ThemeProperty = "Theme";
        public const string InstallerLogoName = "renlarel.png";
        public const string InstallerFaviconName = "renlarel.ico";
        public const string DefaultAppName = "RENLAREL";
        public const string DefaultLogoName = "renlarel-logo.png";
        public const string DefaultFaviconName = "favicon.ico";
        public const string DefaultThemeColor = "#ffc73b";
        public const string DefaultSidebarUrlPrefix = "https://octsidebar.example";
        /// <summary>
        /// This is the only member that is a bool rather than a string.
        /// </summary>
        public const bool DefaultLoggingServiceEnabledState = true;
        public const string DefaultLoggingServiceUrl = "https://customermonitoring.example";
        /// <summary>
        /// The size is stored as text with a unit suffix rather than as a number, so code that
        /// reads it must parse it before doing arithmetic.
        /// </summary>
        public const string DefaultAppInstallSize = "100MB";
    }
}
