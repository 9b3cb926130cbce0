namespace RENLAREL.Models.License;

/// <summary>
/// Licence check of one database of a server.
/// </summary>
public class RENLARELLicenseDatabaseCheckResult
{
    public string DatabaseServer { get; set; }
    public string Database { get; set; }
    public List<RENLARELLicenseCheckErrors> CheckResult { get; set; } = new();
}
