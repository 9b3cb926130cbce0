using Newtonsoft.Json;

namespace RENLAREL.Models.AppConfiguration;

/// <summary>
/// The "AppConfiguration" section of appsettings.json (written back to appsettings.user.json; a member without a value is
/// left out there, so that appsettings.json's value stays).
/// </summary>
[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public class AppConfiguration
{
    public string AppName { get; set; }
    public CoreSettings CoreSettings { get; set; } = new();
    public ProxySettings ProxySettings { get; set; } = new();
    public EmailConfig EmailConfig { get; set; } = new();
    public ExternalLicenses ExternalLicenses { get; set; } = new();
    public LogicServerConfig LogicServerConfig { get; set; }
}
