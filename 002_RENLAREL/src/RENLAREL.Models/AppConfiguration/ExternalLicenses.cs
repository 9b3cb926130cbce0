namespace RENLAREL.Models.AppConfiguration;

/// <summary>
/// Licenses of third-party components.
/// </summary>
public class ExternalLicenses
{
    /// <summary>
    /// License key of ERPConnect (SAP connectivity).
    /// </summary>
    public string WellanoERPConnect { get; set; }

    /// <summary>
    /// License key of Flexmonster (pivot tables in the web client).
    /// </summary>
    public string Flexmonster { get; set; }
}
