namespace RENLAREL.Models.Modules;

/// <summary>
/// A module: content (SQL objects) that can be installed into a cluster (system.spGET_Module).
/// </summary>
public class Module
{
    public string ModuleID { get; set; }
    public string ModuleType { get; set; }
    public string Description { get; set; }
    public string DescriptionURL { get; set; }
    public int Version { get; set; }
    public bool AdminRequired { get; set; }

    /// <summary>
    /// The ID before a rename (set by the UI).
    /// </summary>
    public string OriginalModuleID { get; set; }
}
