using RENLAREL.Models.DatabaseSettings;

namespace RENLAREL.Models.Planning;

/// <summary>
/// A changed tab layout whose calculated fields and formatting go into the other layouts of the tab.
/// </summary>
public class SyncTabLayoutsModel
{
    public PlanningContext Context { get; set; }
    public TabPreferences Preferences { get; set; }
    public Tab Tab { get; set; }
    public TabLayout Layout { get; set; }
    public bool ForceSync { get; set; }
}
