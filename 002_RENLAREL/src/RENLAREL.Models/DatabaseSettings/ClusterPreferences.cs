namespace RENLAREL.Models.DatabaseSettings;

/// <summary>
/// Which functions the cluster view offers.
/// </summary>
public class ClusterPreferences
{
    public bool Save { get; set; } = true;
    public bool Actions { get; set; } = true;
}
