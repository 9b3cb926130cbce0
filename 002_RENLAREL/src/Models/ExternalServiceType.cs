namespace RENLAREL.Models;

/// <summary>
/// External services whose connection the configuration can test.
/// </summary>
public enum ExternalServiceType
{
    /// <summary>The monitoring service.</summary>
    Monitoring,

    /// <summary>The sidebar page.</summary>
    Sidebar
}
