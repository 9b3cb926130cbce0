namespace RENLAREL.Models.AppConfiguration;

/// <summary>
/// Logic server settings of a database; used instead of the configured ones when allowed.
/// </summary>
public class LogicServerSettings : LogicServerConfig
{
    public bool OverrideDefaultConfiguration { get; set; }
}
