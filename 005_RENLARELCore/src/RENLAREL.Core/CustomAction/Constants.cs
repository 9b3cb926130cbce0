/*
 * Shared names for installer properties, configuration file names, install subfolders,
 * executables, license endpoints and theme defaults. Since these are const, their values are
 * compiled into every assembly that uses them, so changing one means rebuilding all of those
 * assemblies. ServiceManager repeats the values of ServiceAppconfigJsonFileName, WebAppDir and
 * WebAppExeName as literals, so changing them here does not change what it reads.
 */
namespace RENLAREL.Core.CustomAction;

public static class Constants
{
    //   Public values for access from CustomActionConfiguration store
    public const string RenlarelMsiProperty = "RenlarelMsi";

    public const string WebAppconfigJsonProperty = "WebAppconfigJson";

    public const string WebAppconfigJsonFileName = "appsettings.user.json";

    public const string ServiceAppconfigJsonProperty = "ServiceAppconfigJson";

    public const string ServiceAppconfigJsonFileName = "service.appsettings.json";

    public const string CompanyName = "Example Vendor";

    public const string ProjectName = "RENLAREL";

    public const string MSIFileNameWithoutExt = "setup";

    public const string BaseInstallDirIdProperty = "BaseInstallDirId";

    public const string DeleteProgramDataProperty = "RENLARELDeleteProgramData";

    public const string WebAppDir = "web";

    public const string ServiceAppDir = "service";

    public const string WebAppExeName = "RENLAREL.exe";

    public const string SetupProjectName = "RENLAREL.Setup";

    /// <summary>
    /// Built from SetupProjectName, so its value is "RENLAREL.Setup.exe".
    /// </summary>
    public const string SetupProjectExeFileName = SetupProjectName + ".exe";

    public const string SkeletonJobFileProperty = "Skeleton";

    /// <summary>
    /// Built from SkeletonJobFileProperty, so its value is "Skeleton.kjb".
    /// </summary>
    public const string SkeletonJobFileName = SkeletonJobFileProperty + ".kjb";

    public const string HomePageFileProperty = "HomePageFile";

    public const string HomePageFileName = "home-page.html";

    public const string LicenseFileName = "RENLAREL.lic";

    public const string LicenseServerValidatePathPrefix = "https://api.vendor.example/license/validate/";

    public const string LicenseServerDownloadPathPrefix = "https://api.vendor.example/license/download/";

    public const string ThemeProperty = "Theme";

    public const string InstallerLogoName = "renlarel.png";

    public const string InstallerFaviconName = "renlarel.ico";

    // Theme default values
    public const string DefaultAppName = "RENLAREL";

    public const string DefaultLogoName = "renlarel-logo.png";

    public const string DefaultFaviconName = "favicon.ico";

    /// <summary>
    /// A CSS-style hex colour string.
    /// </summary>
    public const string DefaultThemeColor = "#ffc73b";

    public const string DefaultSidebarUrlPrefix = "https://sidebar.vendor.example";

    /// <summary>
    /// Logging service defaults to enabled
    /// </summary>
    public const bool DefaultLoggingServiceEnabledState = true;
    /// <summary>
    /// Default logging service API url
    /// </summary>
    public const string DefaultLoggingServiceUrl = "https://monitoring.vendor.example";
    /// <summary>
    /// Default app installation size to get advertised
    /// </summary>
    public const string DefaultAppInstallSize = "100MB";

}
