namespace RENLAREL.Models.Modules;

/// <summary>
/// A content of a module and its install/uninstall SQL (system.spGET_Content).
/// </summary>
public class ModuleContent
{
    public string ModuleID { get; set; }
    public string ContentID { get; set; }
    public string ContentType { get; set; }
    public string TechnicalType { get; set; }
    public string Description { get; set; }
    public int OrderIndex { get; set; }
    public int Version { get; set; }
    public string ContentSQL { get; set; }
    public string ContentUninstallSQL { get; set; }
    public string VersionComment { get; set; }

    /// <summary>
    /// Whether the content is installed; null when unknown.
    /// </summary>
    public bool? IsInstalled { get; set; }
}
