using RENLAREL.Models;

namespace RENLAREL.Models.AppConfiguration;

/// <summary>
/// An external HTTP service to test.
/// </summary>
public class TestHttpConnectionModel
{
    public ExternalServiceType ServiceType { get; set; }
    public string Url { get; set; }
}
