namespace RENLAREL.Models.AppConfiguration;

/// <summary>
/// The web proxy for outgoing HTTP requests.
/// </summary>
public class ProxySettings
{
    public bool ProxyEnabled { get; set; }
    public bool AuthenticationEnabled { get; set; }
    public string ProxyAddress { get; set; }
}
