namespace RENLAREL.Models.AppConfiguration;

/// <summary>
/// Where the logic server of a database runs.
/// </summary>
public class LogicServerConfig
{
    public string Url { get; set; }
}
