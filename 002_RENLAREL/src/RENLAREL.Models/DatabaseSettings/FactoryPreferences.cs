namespace RENLAREL.Models.DatabaseSettings;

/// <summary>
/// Which functions the factory view offers.
/// </summary>
public class FactoryPreferences
{
    public bool Save { get; set; } = true;
    public bool Actions { get; set; } = true;
}
