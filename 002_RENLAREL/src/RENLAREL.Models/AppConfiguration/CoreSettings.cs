namespace RENLAREL.Models.AppConfiguration;

/// <summary>
/// Core settings of the service: its name and paths, the database servers and what the web client offers.
/// </summary>
public class CoreSettings
{
    public string ServiceName { get; set; }
    public string ProgramDataPath { get; set; }
    public string StagingFolderName { get; set; }
    public string DomainName { get; set; }
    public DatabaseServers DatabaseServers { get; set; } = new();
    public bool DatabaseServersListVisible { get; set; }
    public bool ShowServerlistAsStartpage { get; set; }
    public bool WindowsAuthentication { get; set; }
    public bool FileSystemAccessEnabled { get; set; }
    public bool PowershellEnabled { get; set; }

    /// <summary>
    /// When set, every request runs as this user (for tests and kiosk installations).
    /// </summary>
    public string ForceUser { get; set; }
    public string ThemeColor { get; set; }
    public string SidebarUrl { get; set; }

    /// <summary>
    /// Base URL of the Pentaho Carte server that runs ETL jobs.
    /// </summary>
    public string CarteServiceURL { get; set; }

    /// <summary>
    /// Base URL of the Content Server that offers modules and connectors and takes backup uploads.
    /// </summary>
    public string ContentServerUrl { get; set; }

    /// <summary>
    /// Base address of the licence server that confirms the key of the RENLAREL licence file (GET license/validate/KEY).
    /// </summary>
    public string LicenseServerUrl { get; set; }
}
