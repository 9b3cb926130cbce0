namespace RENLAREL.Models.Modules;

/// <summary>
/// Which module content to install, with the credentials for modules that need an administrator.
/// </summary>
public class ActivateModule
{
    public string ModuleID { get; set; }

    /// <summary>
    /// The content to install; empty for all contents of the module.
    /// </summary>
    public string ContentID { get; set; }
    public bool ActivationEnabled { get; set; }
    public DatabaseServerAuthorization Authorization { get; set; }
}
