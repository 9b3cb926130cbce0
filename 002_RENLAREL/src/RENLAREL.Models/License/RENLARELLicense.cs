namespace RENLAREL.Models.License;

/// <summary>
/// The content of the RENLAREL licence file (RENLAREL.lic).
/// </summary>
public class RENLARELLicense
{
    public string LicenseKey { get; set; }
    public string LicensedTo { get; set; }
    public DateTime? ValidUntil { get; set; }

    /// <summary>
    /// Databases (clusters) the licence covers.
    /// </summary>
    public string[] Databases { get; set; } = Array.Empty<string>();
}
