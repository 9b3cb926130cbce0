namespace RENLAREL.Models.DatabaseSettings;

/// <summary>
/// Planning settings of a cluster.
/// </summary>
public class PlanningPreferences
{
    public long CommandTimeoutPeriodMin { get; set; } = 5;
    public string PowerLoaderUser { get; set; }
    public string ClusterIcon { get; set; }
    public bool ConcurrentUsers { get; set; }
    public string[] ProductFileExtensions { get; set; } = Array.Empty<string>();
    public long ProductFileSizeLimit { get; set; } = Constants.Planning.ProductFileSizeLimitInMB;
    public bool PDTHighlightChangedValues { get; set; }
    public string PDTChangedValuesHighlightColor { get; set; }
}
